document.addEventListener('DOMContentLoaded', function () {
  document.getElementById('login').addEventListener('submit', function (event) {
    event.preventDefault();
    Rest.login(document.getElementById('user').value, document.getElementById('password').value)
      .then(function () { window.location = '/app'; })
      .catch(function (error) { document.getElementById('message').textContent = error.message; });
  });
});
