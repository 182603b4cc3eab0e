'use strict';

(() => {
  const $ = (id) => document.getElementById(id);
  const state = { cam: null, year: new Date().getFullYear(), date: null, timeline: null };
  let playing = null; // { cam, camName, date, runs, offset, run, startMs }
  let lockTimer = null;
  const seq = { days: 0, timeline: 0 };

  const timeline = Timeline.create($('timeline'), pick, (ms) => {
    $('hover-time').textContent = ms == null || !state.timeline ? '' : Timeline.formatTime(ms, state.timeline.serverUtcOffsetMinutes);
  });
  const player = createPlayer($('video'), $('quality'), {
    onUnauthorized: sessionEnded,
    onError: (text) => { playing = null; timeline.setPlayhead(null, null); notice(text); },
    onTime: showPosition,
    onEnded: playNext,
  });

  const notice = (text) => { $('notice').textContent = text || ''; };

  // ---- sign-in ----

  const loginText = {
    invalid: 'Wrong user name or password.',
    no_permission: 'This account is not allowed to use playback.',
    default_password: 'This account still has its default password. Change the password first, then sign in.',
    bad_request: 'Enter a user name and password.',
    network: 'The server cannot be reached.',
  };

  function showLogin(message) {
    stopPlayback();
    $('main').hidden = true;
    $('login').hidden = false;
    $('login-pass').value = '';
    $('login-message').textContent = message || '';
    $('login-user').focus();
  }

  function sessionEnded() {
    if (!$('main').hidden) showLogin('Your session has ended. Please sign in again.');
  }

  function showLocked(seconds) {
    clearInterval(lockTimer);
    const button = $('login-button');
    const end = Date.now() + seconds * 1000;
    const tick = () => {
      const left = Math.ceil((end - Date.now()) / 1000);
      button.disabled = left > 0;
      $('login-message').textContent = left > 0 ? 'Too many failed attempts. Try again in ' + left + ' s.' : '';
      if (left <= 0) clearInterval(lockTimer);
    };
    tick();
    lockTimer = setInterval(tick, 1000);
  }

  $('login-form').addEventListener('submit', async (e) => {
    e.preventDefault();
    clearInterval(lockTimer);
    $('login-button').disabled = true;
    $('login-message').textContent = '';
    try {
      const me = await Api.login($('login-user').value, $('login-pass').value);
      $('login-pass').value = '';
      $('login-button').disabled = false;
      showMain(me);
    } catch (err) {
      $('login-button').disabled = false;
      if (err.code === 'locked') return showLocked(err.body.retryAfterSec || 1);
      $('login-message').textContent = loginText[err.code] || 'Sign-in failed (' + err.code + ').';
    }
  });

  $('logout').addEventListener('click', async () => {
    stopPlayback();
    try { await Api.logout(); } catch (e) { /* the form is shown either way */ }
    showLogin('You have signed out.');
  });

  // ---- cameras, year, days ----

  async function showMain(me) {
    $('login').hidden = true;
    $('main').hidden = false;
    $('user-name').textContent = me.name || me.username;
    notice('');
    let cameras;
    try { cameras = await Api.cameras(); } catch (e) { return failed(e); }
    const select = $('camera');
    select.textContent = '';
    const groups = new Map();
    for (const cam of cameras) {
      const group = cam.group || 'Cameras';
      if (!groups.has(group)) groups.set(group, select.appendChild(Object.assign(document.createElement('optgroup'), { label: group })));
      groups.get(group).appendChild(new Option(cam.name || 'Camera ' + cam.id, String(cam.id)));
    }
    if (!cameras.length) { notice('No cameras are available.'); return; }
    if (cameras.some((c) => String(c.id) === state.cam)) select.value = state.cam;
    selectCamera();
  }

  function failed(err) {
    if (err.status !== 401) notice('Could not load data (' + err.code + ').');
  }

  function selectCamera() {
    state.cam = $('camera').value;
    loadDays();
  }

  function fillYears() {
    const now = new Date().getFullYear();
    for (let y = now; y >= 2000; y--) $('year').add(new Option(String(y), String(y)));
    $('year').value = String(state.year);
  }

  async function loadDays() {
    const n = ++seq.days;
    let days;
    try { days = await Api.days(state.cam, state.year); } catch (e) { return failed(e); }
    if (n !== seq.days) return;
    const box = $('days');
    box.textContent = '';
    if (!days.length) {
      box.appendChild(Object.assign(document.createElement('p'), { className: 'empty', textContent: 'No recordings in ' + state.year + '.' }));
      ++seq.timeline;
      state.date = null;
      state.timeline = null;
      timeline.clear();
      $('day-title').textContent = '';
      $('tz-note').textContent = '';
      return;
    }
    let month = null;
    for (const day of days) {
      if (!month || month.dataset.month !== day.slice(0, 7)) {
        month = box.appendChild(Object.assign(document.createElement('div'), { className: 'month' }));
        month.dataset.month = day.slice(0, 7);
        const name = new Date(day + 'T00:00:00Z').toLocaleString(undefined, { month: 'long', timeZone: 'UTC' });
        month.appendChild(Object.assign(document.createElement('span'), { className: 'month-name', textContent: name }));
      }
      const button = Object.assign(document.createElement('button'), { type: 'button', textContent: String(+day.slice(8)) });
      button.dataset.date = day;
      month.appendChild(button);
    }
    loadTimeline(days.includes(state.date) ? state.date : days[days.length - 1]);
  }

  async function loadTimeline(date) {
    state.date = date;
    for (const b of $('days').querySelectorAll('button')) b.classList.toggle('selected', b.dataset.date === date);
    const n = ++seq.timeline;
    let data;
    try { data = await Api.timeline(state.cam, date); } catch (e) { return failed(e); }
    if (n !== seq.timeline) return;
    state.timeline = data;
    notice(data.runs.length ? '' : 'No playable recordings on this day.');
    $('day-title').textContent = data.date;
    $('tz-note').textContent = 'Server time (' + Timeline.formatOffset(data.serverUtcOffsetMinutes) + '). Click a recording to play it.';
    timeline.render(data);
    if (playing && playing.cam === state.cam && playing.date === date) timeline.setPlayhead(playing.run.id, playing.startMs);
  }

  $('camera').addEventListener('change', selectCamera);
  $('year').addEventListener('change', () => { state.year = Number($('year').value); loadDays(); });
  $('days').addEventListener('click', (e) => {
    if (e.target.dataset.date) loadTimeline(e.target.dataset.date);
  });

  // ---- playback ----

  function pick(run, offsetSec, ms) {
    const offset = state.timeline.serverUtcOffsetMinutes;
    if (!run) { notice('No recording at ' + Timeline.formatTime(ms, offset) + '.'); return; }
    const select = $('camera');
    const day = { cam: state.cam, camName: select.options[select.selectedIndex].text, date: state.date, runs: state.timeline.runs, offset };
    play(day, run, offsetSec);
  }

  // day: the camera and day the run belongs to, kept so that playback goes on while browsing.
  function play(day, run, offsetSec) {
    notice('');
    playing = Object.assign({}, day, { run, startMs: Timeline.toInstant(run.start, day.offset) });
    const url = '/playback/hls/' + encodeURIComponent(day.cam) + '/' + encodeURIComponent(run.id) + '/master.m3u8' + (player.hevc ? '?hevc=1' : '');
    player.play(url, offsetSec);
    showPosition(offsetSec);
  }

  function showPosition(sec) {
    if (!playing) return;
    const ms = playing.startMs + sec * 1000;
    $('now-playing').textContent = playing.camName + ' - ' + playing.date + ' ' + Timeline.formatTime(ms, playing.offset);
    if (playing.cam === state.cam && playing.date === state.date) timeline.setPlayhead(playing.run.id, ms);
  }

  // Runs are cut at each full hour, so playback goes on with the day's next run.
  function playNext() {
    if (!playing) return;
    const next = playing.runs[playing.runs.indexOf(playing.run) + 1];
    if (next) play(playing, next, 0);
  }

  function stopPlayback() {
    playing = null;
    player.stop();
    timeline.setPlayhead(null, null);
    $('now-playing').textContent = '';
  }

  // ---- start ----

  Api.onUnauthorized = sessionEnded;
  fillYears();
  Api.me().then(showMain, (err) => showLogin(err.status === 401 ? '' : loginText[err.code] || 'The server answered ' + err.code + '.'));
})();
