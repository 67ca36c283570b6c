// A stand-in for Jellyfin's dashboard: it loads a plugin page from /web/configurationpage, imports the
// page's data-controller module, raises viewshow, and gives the page the ApiClient and Dashboard
// members plugin pages use, over fetch with the admin token (?token=…, kept in localStorage).
const tok = new URLSearchParams(location.search).get('token');
if (tok) localStorage.setItem('token', tok);
const token = localStorage.getItem('token') || '';
const send = (url, o = {}) => fetch(url, { ...o, headers: { ...o.headers, 'X-Emby-Token': token } })
  .then(r => r.ok ? r : Promise.reject(r));
const main = document.getElementById('main');
const toast = document.getElementById('toast');

window.ApiClient = {
  accessToken: () => token,
  getUrl: (path, query) => '/' + path.replace(/^\//, '') + (query ? '?' + new URLSearchParams(query) : ''),
  ajax: o => send(o.url, { method: o.type || 'GET', body: o.data, headers: o.contentType ? { 'Content-Type': o.contentType } : {} })
    .then(r => o.dataType === 'json' ? r.json() : r),
  getJSON: url => ApiClient.ajax({ url, dataType: 'json' }),
  getPluginConfiguration: id => ApiClient.getJSON(ApiClient.getUrl('Plugins/' + id + '/Configuration')),
  updatePluginConfiguration: (id, config) => ApiClient.ajax({
    type: 'POST', url: ApiClient.getUrl('Plugins/' + id + '/Configuration'), data: JSON.stringify(config), contentType: 'application/json'
  })
};

window.Dashboard = {
  showLoadingMsg: () => { document.body.style.cursor = 'wait'; },
  hideLoadingMsg: () => { document.body.style.cursor = ''; },
  alert: text => {
    toast.textContent = typeof text === 'string' ? text : text.message;
    toast.hidden = false;
    clearTimeout(toast.timer);
    toast.timer = setTimeout(() => { toast.hidden = true; }, 5000);
  },
  processPluginConfigurationUpdateResult: () => { Dashboard.hideLoadingMsg(); Dashboard.alert('Settings saved.'); },
  navigate: path => { location.hash = '#/' + path.replace(/^[#/]+/, ''); }
};

async function show() {
  const name = new URLSearchParams(location.hash.split('?')[1] || '').get('name') || 'cashier';
  main.innerHTML = await (await send('/web/configurationpage?name=' + encodeURIComponent(name))).text();
  const view = main.querySelector('[data-role="page"]');
  const module = await import('/web/configurationpage?name=' + view.dataset.controller.split('/').pop());
  module.default(view);
  view.dispatchEvent(new CustomEvent('viewshow'));
}

addEventListener('hashchange', show);
show();
