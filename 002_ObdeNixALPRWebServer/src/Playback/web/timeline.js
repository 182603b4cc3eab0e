'use strict';

// The day's runs and event marks over 24 hours. Times arrive in the server's local
// time without an offset ("yyyy-MM-ddTHH:mm:ss"); with serverUtcOffsetMinutes they
// become instants (ms since the epoch) and are shown again in server time.
const Timeline = (() => {
  const DAY_MS = 86400000;
  const pad = (n) => String(n).padStart(2, '0');

  function toInstant(text, offsetMin) {
    const m = /^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})/.exec(text);
    if (!m) return NaN;
    return Date.UTC(+m[1], m[2] - 1, +m[3], +m[4], +m[5], +m[6]) - offsetMin * 60000;
  }

  function formatTime(ms, offsetMin) {
    const d = new Date(ms + offsetMin * 60000);
    return pad(d.getUTCHours()) + ':' + pad(d.getUTCMinutes()) + ':' + pad(d.getUTCSeconds());
  }

  function formatOffset(offsetMin) {
    const a = Math.abs(offsetMin);
    return 'UTC' + (offsetMin < 0 ? '-' : '+') + pad(Math.floor(a / 60)) + ':' + pad(a % 60);
  }

  // onPick(run or null, offsetSec, ms) on a click; onHover(ms or null) as the pointer moves.
  function create(el, onPick, onHover) {
    let day = null; // { start, offset, runs: [{ run, start, end, el }] }
    const playhead = document.createElement('div');
    playhead.className = 'tl-playhead';
    const pct = (ms) => (ms / DAY_MS * 100).toFixed(4) + '%';

    function bar(cls, start, end, title) {
      const d = document.createElement('div');
      d.className = cls;
      d.style.left = pct(start - day.start);
      if (end !== undefined) d.style.width = pct(Math.max(0, end - start));
      if (title) d.title = title;
      el.appendChild(d);
      return d;
    }

    function render(data) {
      el.textContent = '';
      const offset = data.serverUtcOffsetMinutes;
      day = { start: toInstant(data.date + 'T00:00:00', offset), offset, runs: [] };
      for (let h = 0; h < 24; h += 3) bar('tl-hour', day.start + h * 3600000).textContent = pad(h) + ':00';
      for (const run of data.runs) {
        const start = toInstant(run.start, offset), end = toInstant(run.end, offset);
        const info = [run.codec, run.width && run.height ? run.width + 'x' + run.height : '', run.hasAudio ? 'audio' : '']
          .filter(Boolean).join(', ');
        const title = formatTime(start, offset) + ' - ' + formatTime(end, offset) + (info ? ' (' + info + ')' : '');
        day.runs.push({ run, start, end, el: bar('tl-run', start, end, title) });
      }
      for (const ev of data.events) {
        const start = toInstant(ev.start, offset), end = toInstant(ev.end, offset);
        const motion = ev.type === 'motion';
        bar('tl-event ' + (motion ? 'motion' : 'event'), start, end, (motion ? 'Motion ' : 'Event ') + formatTime(start, offset));
      }
      playhead.hidden = true;
      el.appendChild(playhead);
    }

    function msAt(e) {
      const r = el.getBoundingClientRect();
      return day.start + Math.min(1, Math.max(0, (e.clientX - r.left) / r.width)) * DAY_MS;
    }

    el.addEventListener('click', (e) => {
      if (!day) return;
      const ms = msAt(e);
      // A few pixels of slack, so that runs only seconds long can still be hit.
      const slack = 4 / el.getBoundingClientRect().width * DAY_MS;
      const hit = day.runs.find((r) => ms >= r.start && ms < r.end)
        || day.runs.find((r) => ms >= r.start - slack && ms < r.end + slack);
      if (!hit) return onPick(null, 0, ms);
      const offsetMs = Math.min(Math.max(ms - hit.start, 0), Math.max(hit.end - hit.start - 1000, 0));
      onPick(hit.run, offsetMs / 1000, hit.start + offsetMs);
    });
    el.addEventListener('mousemove', (e) => { if (day) onHover(msAt(e)); });
    el.addEventListener('mouseleave', () => onHover(null));

    return {
      render,
      clear() { el.textContent = ''; day = null; },
      // Highlights the playing run and puts the playhead at the instant ms (null hides it).
      setPlayhead(runId, ms) {
        if (!day) return;
        for (const r of day.runs) r.el.classList.toggle('active', r.run.id === runId);
        playhead.hidden = ms == null;
        if (ms != null) playhead.style.left = pct(ms - day.start);
      },
    };
  }

  return { create, toInstant, formatTime, formatOffset };
})();
