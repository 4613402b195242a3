// The instruments list (ALLINSTRUMENTS) and the selected instrument's details, refreshed every 10 seconds.
var selected = null;

function cell(row, text) { row.insertCell().textContent = text == null ? '' : text; }

function list(element, items, text) {
  element.textContent = '';
  (items || []).forEach(function (item) {
    if (element.tagName === 'DL') {
      element.appendChild(document.createElement('dt')).textContent = item[0];
      element.appendChild(document.createElement('dd')).textContent = item[1];
    } else {
      element.appendChild(document.createElement('li')).textContent = text(item);
    }
  });
}

function stateOf(instrument) {
  var state = (instrument.systemStates || []).find(function (s) { return /state/i.test(s.key); });
  return state ? state.value : '';
}

async function showInstruments() {
  var instruments = await Rest.get('ALLINSTRUMENTS');
  var body = document.querySelector('#instruments tbody');
  body.textContent = '';
  Object.keys(instruments).forEach(function (id) {
    var instrument = instruments[id];
    var row = body.insertRow();
    [instrument.name, instrument.type, instrument.location, instrument.group, stateOf(instrument), (instrument.alerts || []).length, instrument.heartbeat]
      .forEach(function (text) { cell(row, text); });
    row.className = id === selected ? 'selected' : '';
    row.addEventListener('click', function () { selected = id; showInstruments(); });
  });
  if (selected) await showDetails(selected);
}

async function showDetails(id) {
  var path = 'INSTRUMENT/' + encodeURIComponent(id);
  var instrument = await Rest.get(path);
  document.getElementById('details').hidden = false;
  document.getElementById('name').textContent = instrument.name + ' (' + instrument.id + ')';
  var system = (instrument.systemStates || []).concat(instrument.systemMethodInfo || []).map(function (s) { return [s.key, s.value]; });
  if (instrument.remoteControl) system.push(['Remote control', instrument.remoteControl]);
  list(document.getElementById('system'), system);
  list(document.getElementById('rundata'), (await Rest.get(path + '/RUNDATA') || []).map(function (r) { return [r.key, r.value + ' ' + (r.unit || '')]; }));
  var usage = await Rest.get(path + '/USAGEDATA');
  list(document.getElementById('usage'), usage ? [['Run', usage.accumulated.runTime], ['Idle', usage.accumulated.idleTime], ['Offline', usage.accumulated.offlineTime]] : []);
  list(document.getElementById('alerts'), await Rest.get(path + '/ALERTS'), function (a) { return a.timeStamp + ' ' + a.type + ': ' + a.message; });
  list(document.getElementById('runcurve'), await Rest.get(path + '/RUNCURVE'), function (c) { return c.name + ': ' + (c.coords || []).length + ' points (' + c.unitX + ', ' + c.unitY + ')'; });
}

document.addEventListener('DOMContentLoaded', function () {
  document.getElementById('who').textContent = (sessionStorage.getItem('user') || '') + (sessionStorage.getItem('elevated') === 'TRUE' ? ' (control)' : ' (view)');
  document.getElementById('logout').addEventListener('click', Rest.logout);
  showInstruments();
  setInterval(showInstruments, 10000);
});
