const $ = id => document.getElementById(id);
const show = (id, text) => { $(id).textContent = text; };
const webview = window.chrome.webview;
const pending = new Map();
const MODES = { smart: [0, '智能分流'], global: [1, '全局'], networkOnly: [2, '仅内网'] };
let nextId = 0, entries = [], timer = null, polling = false, statusError = '', epoch = null, series = [];

function call(method, params = {}) {
  return new Promise((resolve, reject) => {
    const id = String(++nextId);
    pending.set(id, { resolve, reject });
    webview.postMessage({ id, method, params });
  });
}

webview.addEventListener('message', ({ data }) => {
  const request = pending.get(data.id);
  if (!request) return;
  pending.delete(data.id);
  if (data.ok) request.resolve(data.result);
  else request.reject(new Error(data.error));
});

function size(bytes) {
  const unit = Math.min(3, Math.floor(Math.log2(Math.max(bytes, 1)) / 10));
  return (bytes / 1024 ** unit).toFixed(unit && 1) + ' ' + ['B', 'KB', 'MB', 'GB'][unit];
}

// items: [value, text, disabled]
function fill(select, items, preferred = select.value) {
  select.replaceChildren(...items.map(([value, text, disabled]) =>
    Object.assign(new Option(text, value), { disabled: !!disabled })));
  const kept = [...select.options].find(option => option.value === String(preferred) && !option.disabled);
  if (kept) kept.selected = true;
}

const findPop = id => entries.find(entry => entry.kind === 'pop' && entry.id === id);

function fillModes() {
  const pop = findPop($('pop').value);
  fill($('mode'), Object.keys(MODES).filter(flag => !pop || pop[flag]).map(flag => MODES[flag]));
}

function fillPops() {
  const pops = entries.filter(entry => entry.kind === 'pop' && entry.parentId === $('network').value);
  fill($('pop'), [['', '自动选择'], ...pops.map(pop => [pop.id, pop.name + (pop.online ? '' : '（离线）'), !pop.online])]);
  fillModes();
}

function rate(key) {
  const [before, last] = series.slice(-2);
  if (!last || last.monotonicMs <= before.monotonicMs) return 0;
  return Math.max(0, last[key] - before[key]) * 1000 / (last.monotonicMs - before.monotonicMs);
}

function render(status) {
  if (status.trafficEpoch !== epoch) {
    epoch = status.trafficEpoch;
    series = [];
  }
  const points = new Map(series.map(point => [point.monotonicMs, point]));
  for (const point of status.trafficHistory) points.set(point.monotonicMs, point);
  series = [...points.values()].sort((a, b) => a.monotonicMs - b.monotonicMs).slice(-180);
  const pop = findPop(status.popId);
  const traffic = key => `${size(status[key])}（${size(rate(key))}/s）`;
  show('state', { 0: '未连接', 2: '已连接' }[status.state] || '状态 ' + status.state);
  show('status-pop', pop ? pop.name : status.popId || '—');
  show('outbound', traffic('outboundBytes'));
  show('inbound', traffic('inboundBytes'));
}

async function poll() {
  if (polling) return;
  polling = true;
  try {
    const status = await call('status');
    if (!timer) return;
    render(status);
    // Clears only an error that status itself showed.
    if ($('error').textContent === statusError) show('error', '');
  } catch (error) {
    if (timer) show('error', statusError = error.message);
  } finally {
    polling = false;
  }
}

// A click sends method with params() and hands the result to done; a refusal is shown in line.
function on(id, method, done, params = () => ({}), line = 'error') {
  const button = $(id);
  button.addEventListener('click', async event => {
    event.preventDefault();
    button.disabled = true;
    show(line, '');
    try {
      done(await call(method, params()));
    } catch (error) {
      show(line, error.message);
    } finally {
      button.disabled = false;
    }
  });
}

function showMain(loggedIn) {
  $('login-page').hidden = loggedIn;
  $('main-page').hidden = !loggedIn;
}

on('login', 'login', session => {
  entries = session.entries;
  const networks = entries.filter(entry => entry.kind === 'network').map(network => [network.id, network.name]);
  fill($('network'), networks, session.profile.virtualNetworkId);
  fillPops();
  showMain(true);
  timer = setInterval(poll, 1000);
  poll();
}, () => ({
  host: $('host').value,
  port: Number($('port').value),
  username: $('username').value,
  password: $('password').value
}), 'login-error');

$('network').addEventListener('change', fillPops);
$('pop').addEventListener('change', fillModes);

on('connect', 'connect', render, () => ({
  network: $('network').value,
  pop: $('pop').value,
  mode: Number($('mode').value),
  killSwitch: $('kill-switch').checked
}));
on('disconnect', 'disconnect', render);

on('logout', 'logout', () => {
  clearInterval(timer);
  timer = null;
  $('password').value = '';
  showMain(false);
});

const showDiagnostics = result => show('diag-output', JSON.stringify(result, null, 2));
on('diag-show', 'diagnostics', showDiagnostics, () => ({ clear: false }));
on('diag-clear', 'diagnostics', showDiagnostics, () => ({ clear: true }));
on('diag-export', 'exportDiagnostics', result => show('diag-note', result.saved ? '已导出' : '未保存'));

on('update-check', 'update', offer => {
  show('update-result', offer.available
    ? `可更新到 ${offer.version}（构建 ${offer.build}，${size(offer.size)}）` : '已是最新版本');
  $('update-launch').hidden = !offer.available;
});
on('update-launch', 'launchUpdate', () => show('update-result', '正在启动更新'));

call('getEnvironment').then(environment => show('login-version', environment.version),
  error => show('login-error', error.message));
