'use strict';

// Plays one run's HLS master playlist: hls.js where Media Source Extensions exist,
// otherwise the browser's own HLS support. cb: { onUnauthorized(), onError(text), onTime(sec), onEnded() }.
function createPlayer(video, qualitySelect, cb) {
  const useHlsJs = typeof Hls !== 'undefined' && Hls.isSupported();
  const HEVC = 'video/mp4; codecs="hvc1.1.6.L93.B0"';
  const mse = window.ManagedMediaSource || window.MediaSource;
  const hevc = useHlsJs ? !!(mse && mse.isTypeSupported(HEVC)) : video.canPlayType(HEVC) !== '';
  let hls = null;
  let nativeStart = null;

  const errorText = {
    404: 'This recording is no longer available.',
    422: 'This recording cannot be played in this browser.',
    503: 'The server is busy. Try again in a moment.',
  };

  function resetQuality() {
    qualitySelect.textContent = '';
    qualitySelect.add(new Option('Auto', '-1'));
    qualitySelect.disabled = true;
  }

  function levelLabel(level, index) {
    const h = level.height ? level.height + 'p' : '';
    if (level.name === 'orig') return 'Original' + (h ? ' (' + h + ')' : '');
    if (level.name === 'h264') return 'Original, H.264' + (h ? ' (' + h + ')' : '');
    return h || level.name || 'Level ' + (index + 1);
  }

  function fillQuality() {
    resetQuality();
    // Highest first; the option values are hls.js level indexes.
    hls.levels.map((level, i) => ({ level, i }))
      .sort((a, b) => (b.level.height - a.level.height) || (b.level.bitrate - a.level.bitrate))
      .forEach(({ level, i }) => qualitySelect.add(new Option(levelLabel(level, i), String(i))));
    qualitySelect.disabled = hls.levels.length < 2;
  }

  function stop() {
    if (hls) { hls.destroy(); hls = null; }
    nativeStart = null;
    video.removeAttribute('src');
    video.load();
    resetQuality();
  }

  function fail(text) {
    stop();
    cb.onError(text);
  }

  function play(url, startSec) {
    stop();
    if (!useHlsJs) {
      nativeStart = startSec;
      video.src = url;
      video.play().catch(() => {});
      return;
    }
    const h = hls = new Hls({ startPosition: startSec });
    let mediaRecovered = false;
    h.on(Hls.Events.MANIFEST_PARSED, () => {
      fillQuality();
      video.play().catch(() => {});
    });
    h.on(Hls.Events.LEVEL_SWITCHED, (_, data) => {
      const level = h.levels[data.level];
      qualitySelect.options[0].text = h.autoLevelEnabled && level ? 'Auto (' + levelLabel(level, data.level) + ')' : 'Auto';
    });
    h.on(Hls.Events.ERROR, (_, data) => {
      const status = data.response && data.response.code;
      if (status === 401) { stop(); cb.onUnauthorized(); return; }
      if (!data.fatal) return;
      if (data.type === Hls.ErrorTypes.MEDIA_ERROR && !mediaRecovered) {
        mediaRecovered = true;
        h.recoverMediaError();
        return;
      }
      fail(errorText[status] || 'Playback failed (' + data.details + ').');
    });
    h.loadSource(url);
    h.attachMedia(video);
  }

  qualitySelect.addEventListener('change', () => {
    if (hls) hls.currentLevel = Number(qualitySelect.value);
  });
  video.addEventListener('loadedmetadata', () => {
    if (nativeStart != null) { video.currentTime = nativeStart; nativeStart = null; }
  });
  video.addEventListener('timeupdate', () => cb.onTime(video.currentTime));
  video.addEventListener('ended', () => cb.onEnded());
  video.addEventListener('error', () => {
    // hls.js reports its own errors; this covers native HLS.
    if (!hls && video.getAttribute('src')) fail('Playback failed.');
  });

  resetQuality();
  return { play, stop, hevc };
}
