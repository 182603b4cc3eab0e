'use strict';

// JSON calls to /playback/api. Failures throw ApiError { status, code, body }.
const Api = (() => {
  class ApiError extends Error {
    constructor(status, body) {
      const code = (body && body.error) || (status ? 'http_' + status : 'network');
      super(code);
      this.status = status;
      this.code = code;
      this.body = body || {};
    }
  }

  const api = { ApiError, onUnauthorized: null };

  async function request(method, path, body, authCall) {
    const init = { method, credentials: 'same-origin', headers: { Accept: 'application/json' } };
    if (body !== undefined) {
      init.headers['Content-Type'] = 'application/json';
      init.body = JSON.stringify(body);
    }
    let res;
    try {
      res = await fetch('/playback/api/' + path, init);
    } catch (e) {
      throw new ApiError(0, null);
    }
    let data = null;
    try { data = await res.json(); } catch (e) { /* empty or non-JSON body */ }
    if (res.ok) return data;
    // Login and logout answer for themselves; anywhere else a 401 means the session ended.
    if (res.status === 401 && !authCall && api.onUnauthorized) api.onUnauthorized();
    throw new ApiError(res.status, data);
  }

  const query = (params) => new URLSearchParams(params).toString();

  api.login = (username, password) => request('POST', 'login', { username, password }, true);
  api.logout = () => request('POST', 'logout', undefined, true);
  api.me = () => request('GET', 'me');
  api.cameras = () => request('GET', 'cameras');
  api.days = (cam, year) => request('GET', 'days?' + query({ cam, year }));
  api.timeline = (cam, date) => request('GET', 'timeline?' + query({ cam, date }));

  return api;
})();
