document.addEventListener('DOMContentLoaded', function () {
  fetch('/version.json').then(function (r) { return r.json(); })
    .then(function (v) { document.getElementById('version').textContent = v.name + ' ' + v.version; });
});
