// Digest login against the dashboard's REST routes and reads with the session it gives.
var Rest = (function () {
  function hash(text) {
    var bytes = new Uint8Array(text.length);
    for (var i = 0; i < text.length; i++) bytes[i] = text.charCodeAt(i) & 0xff; // ISO-8859-1
    return crypto.subtle.digest('SHA-256', bytes).then(function (digest) {
      return Array.from(new Uint8Array(digest)).map(function (b) { return ('0' + b.toString(16)).slice(-2); }).join('').toUpperCase();
    });
  }

  function checked(response) {
    if (!response.ok) throw new Error(response.status === 401 ? 'Unknown user or wrong password' : 'Request failed: ' + response.status);
    return response;
  }

  // GETDIGEST gives realm and nonce; AUTHENTICATE takes SHA256(user:realm:SHA256(user:realm:password):SHA256(nonce)).
  async function login(user, password) {
    var digest = await (checked(await fetch('/rest/GETDIGEST', { headers: { Authorization: 'Digest username=' + user } }))).json();
    var answer = await hash(user + ':' + digest.realm + ':' + await hash(user + ':' + digest.realm + ':' + password) + ':' + await hash(digest.nonce));
    var session = await (checked(await fetch('/rest/AUTHENTICATE', { headers: { Authorization: 'Digest ' + user + ':' + answer } }))).json();
    var privilege = await (await fetch('/rest/PRIVILEGE', { headers: { LSSessionId: session.sessionId } })).text();
    sessionStorage.setItem('user', user);
    sessionStorage.setItem('session', session.sessionId);
    sessionStorage.setItem('elevated', privilege === 'True' ? 'TRUE' : 'FALSE');
  }

  async function get(path) {
    var response = await fetch('/rest/' + path, { headers: { LSSessionId: sessionStorage.getItem('session') || '', ElevatedUser: sessionStorage.getItem('elevated') || 'FALSE' } });
    if (response.status === 401) { window.location = '/'; }
    return checked(response).json();
  }

  function logout() { sessionStorage.clear(); }

  return { login: login, get: get, logout: logout };
})();
