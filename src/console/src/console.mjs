// The offline console: shows the service status, pairs this page as the controller and drives
// arm, frames, blackout, disarm, renew and node previews through the lighting API of its own origin.
const $ = id => document.getElementById(id);
const coreSessionId = crypto.randomUUID();
let session = null, revision = 0, sender = null, pendingRequest = null;
const showError = error => { $('message').textContent = error.message; };

async function call(path, body) {
  const headers = {'Content-Type': 'application/json'};
  if (session) headers.Authorization = 'Bearer ' + session.token;
  const response = await fetch('/api/v1/lighting/' + path, body === undefined ? {} : {method: 'POST', headers, body: JSON.stringify(body)});
  const data = await response.json().catch(() => ({}));
  if (!response.ok) throw new Error(data.error || 'Refused: HTTP ' + response.status);
  return data;
}

const identity = () => ({epoch: session?.epoch, showId: session?.showId, coreSessionId});

function frame() {
  const channels = new Array(512).fill(0);
  $('levels').value.split(',').forEach((level, i) => { if (level.trim() !== '') channels[i] = Number(level); });
  return {universe: Number($('universe').value), channels};
}

function stopSending() {
  clearInterval(sender);
  sender = null;
}

async function sendFrames() {
  try {
    await call('frames', {...identity(), revision: ++revision, frames: [frame()]});
  } catch (error) {
    stopSending();
    throw error;
  }
}

async function refresh() {
  const status = await call('status');
  $('status').textContent = ['reason', 'armed', 'blackout', 'destination', 'sent', 'rejected'].map(key => key + ': ' + status[key]).join('\n');
  const list = $('destination'), chosen = list.value;
  list.replaceChildren(...status.allowedDestinations.map(address => new Option(address, address, false, address === chosen)));
  if (!status.armed) stopSending();
}

async function pair(code) {
  session = await call('pair', {code, showId: $('show').value, coreSessionId});
  $('message').textContent = 'Paired for ' + session.showId + '.';
}

function authorize() {
  pendingRequest = crypto.randomUUID();
  window.open('/lighting-setup?origin=' + encodeURIComponent(location.origin) + '&request=' + pendingRequest + '&show=' + encodeURIComponent($('show').value));
}

window.addEventListener('message', event => {
  if (event.origin !== location.origin || event.data?.type !== 'zendavia-light-authorize' || event.data.request !== pendingRequest) return;
  pendingRequest = null;
  pair(event.data.code).catch(showError);
});

async function arm() {
  await call('arm', {...identity(), destination: $('destination').value, receiverConfigured: $('configured').checked});
  await sendFrames();
  sender = setInterval(() => sendFrames().catch(showError), 500);
}

async function disarm() {
  stopSending();
  await call('disarm', identity());
}

async function preview() {
  const result = await call('nodes/preview', {...identity(), plan: JSON.parse($('plan').value), frames: [frame()]});
  $('packets').textContent = result.packets.map(p => `${p.nodeId} port ${p.port} ${p.protocol} ${p.ip}:${p.udpPort} wire universe ${p.wireUniverse} ${atob(p.data).length} bytes`).join('\n') || 'No packets.';
}

const actions = {
  authorize, arm, disarm, preview,
  pair: () => pair($('code').value.trim()),
  'blackout-on': () => call('blackout', {...identity(), value: true}),
  'blackout-off': () => call('blackout', {...identity(), value: false}),
  renew: () => call('renew', identity()),
};
for (const [id, action] of Object.entries(actions)) {
  $(id).onclick = async () => {
    $('message').textContent = '';
    try {
      await action();
      await refresh();
    } catch (error) {
      showError(error);
    }
  };
}
refresh().catch(showError);
setInterval(() => refresh().catch(showError), 1000);
