const ro = /^ro/i.test(navigator.language || '');
const t = (r, e) => ro ? r : e;
const lc = k => k[0].toLowerCase() + k.slice(1);
const g = (o, k) => o == null ? undefined : o[k] ?? o[lc(k)];
const h = (tag, p, ...kids) => { const e = document.createElement(tag); Object.assign(e, p); e.append(...kids.flat(9).filter(k => k != null && k !== false)); return e; };
const url = (p, q) => ApiClient.getUrl('Cashier/License/' + p, q);
const post = (p, b) => ApiClient.ajax({ type: 'POST', url: url(p), data: JSON.stringify(b || {}), contentType: 'application/json', dataType: 'json' });
const fail = async e => typeof e?.text === 'function' ? (await e.text().catch(() => '')) || e.status + ' ' + e.statusText : String(e?.message || e);
const when = d => d ? new Date(d).toLocaleString() : '—';
const yes = v => v ? t('da', 'yes') : t('nu', 'no');
const out = () => h('p', { className: 'fieldDescription' });
const btn = (label, onclick) => h('button', { type: 'button', className: 'raised emby-button', textContent: label, onclick });
const field = (label, i) => h('div', { className: 'inputContainer' }, h('label', {}, label, h('br'), i));
const select = (...v) => h('select', {}, v.map(([value, textContent]) => h('option', { value, textContent })));
const sec = (title, ...kids) => h('div', { className: 'verticalSection' }, h('h3', { className: 'sectionTitle', textContent: title }), kids);
const KINDS = [['monthly', t('lunar', 'monthly')], ['yearly', t('anual', 'yearly')]];
const FIELDS = [
  ['Mode', 'Mod', 'Mode'], ['AllowsFull', 'Funcționare completă', 'Full operation'], ['Reason', 'Motiv', 'Reason'], ['Cause', 'Cauză', 'Cause'],
  ['KeyMasked', 'Cheie', 'Key'], ['Kind', 'Tip', 'Kind'], ['Status', 'Stare', 'Status'], ['Product', 'Produs', 'Product'], ['Products', 'Produse', 'Products'],
  ['PluginVersion', 'Versiunea plugin-ului', 'Plugin version'], ['ServerId', 'Server', 'Server'],
  ['ExpiresAt', 'Expiră', 'Expires'], ['GraceUntil', 'Grație până la', 'Grace until'], ['UpdatesUntil', 'Actualizări până la', 'Updates until'],
  ['LastCheckAt', 'Ultima verificare', 'Last check'], ['LastCheckOkAt', 'Ultima verificare reușită', 'Last good check'], ['LastError', 'Ultima eroare', 'Last error'],
  ['LatestVersion', 'Ultima versiune', 'Latest version'], ['UpdateAvailable', 'Actualizare disponibilă', 'Update available'],
  ['LatestDownloadAllowed', 'Ultima versiune permisă', 'Latest version allowed'], ['LatestReason', 'De ce', 'Why'],
  ['LockedRunning', 'Versiune blocată', 'Locked version'], ['RollbackVersion', 'Versiune de revenire', 'Rollback version'],
  ['RollbackAllowed', 'Revenire permisă', 'Rollback allowed'], ['AutoUpdate', 'Actualizare automată', 'Automatic update'],
  ['ClaimPending', 'Revendicare în așteptare', 'Claim pending'], ['CheckoutUrl', 'Plată deschisă', 'Open checkout'], ['UpgradeUrl', 'Upgrade', 'Upgrade'],
  ['AccountUrl', 'Cont', 'Account'], ['PricingUrl', 'Prețuri', 'Pricing'], ['LastAction', 'Ultima acțiune', 'Last action'],
  ['ActionError', 'Eroarea acțiunii', 'Action error'], ['AutoSendLogs', 'Trimitere automată a jurnalului', 'Automatic log sending'],
  ['LastLogUploadAt', 'Ultimul jurnal trimis', 'Last log sent']
];
const value = (k, v) => v == null ? '—' : typeof v === 'boolean' ? yes(v) : Array.isArray(v) ? v.join(', ') || '—'
  : /Url$/.test(k) ? h('a', { href: v, target: '_blank', textContent: v }) : /(At|Until)$/.test(k) ? when(v) : String(v);
const link = u => u && h('a', { href: u, target: '_blank', textContent: u });

export default function (view) {
  view.addEventListener('viewshow', () => {
    const root = view.querySelector('.cashierlicense');
    const box = h('table');
    const consent = h('input', { type: 'checkbox' });
    const draw = s => {
      box.replaceChildren(...FIELDS.map(([k, r, e]) => h('tr', {}, h('th', { textContent: t(r, e) }), h('td', {}, value(k, g(s, k))))));
      consent.checked = !!g(s, 'AutoSendLogs');
      return s;
    };
    const show = async (o, run) => { o.textContent = '…'; try { o.replaceChildren(...[].concat(await run()).filter(Boolean)); } catch (e) { o.textContent = await fail(e); } };
    const status = s => [g(draw(s), 'LastAction') || g(s, 'Mode'), g(s, 'ActionError') && ' — ' + g(s, 'ActionError')];
    const flow = r => [g(r, 'Status'), g(r, 'Message') && ': ' + g(r, 'Message'),
      Object.entries(g(r, 'Errors') || {}).map(([k, v]) => ' · ' + k + ': ' + [].concat(v).join(' ')), g(r, 'CheckoutUrl') && ' ', link(g(r, 'CheckoutUrl'))].flat();
    const form = (o, run, ...kids) => h('form', { onsubmit: e => { e.preventDefault(); show(o, run); } }, kids, o);
    const load = () => show(top, async () => { draw(await ApiClient.getJSON(url('Status'))); return ''; });
    const locale = ro ? 'ro' : 'en';

    const top = out();
    const trialOut = out(), trialMail = h('input', { type: 'email', required: true }), trialPlan = select(...KINDS);
    const buyOut = out(), buyMail = h('input', { type: 'email', required: true }), buyKind = select(...KINDS);
    const keyOut = out(), key = h('input', { type: 'text', required: true, autocomplete: 'off' });
    const actOut = out();
    const act = p => btn(p[1], () => show(actOut, async () => status(await post(p[0]))));
    const logOut = out(), note = h('input', { type: 'text' });
    const tailOut = out(), lines = h('input', { type: 'number', value: 400, min: 20, max: 5000 }), tail = h('pre', { style: 'white-space: pre-wrap' });
    consent.onchange = () => show(logOut, async () => {
      const r = await post('Logs/Consent', { Enabled: consent.checked });
      consent.checked = !!g(r, 'AutoSendLogs');
      return t('Trimitere automată: ', 'Automatic sending: ') + yes(g(r, 'AutoSendLogs'));
    });
    const exp = (format, full) => h('a', { href: url('Logs/Export', { Format: format, Full: full, api_key: ApiClient.accessToken() }), textContent: format + (full ? t(' (tot jurnalul)', ' (whole log)') : '') });

    root.replaceChildren(
      h('p', {}, h('a', { href: '#/configurationpage?name=cashier', textContent: t('← Cashier', '← Cashier') })),
      sec(t('Licență', 'License'), top, box),
      sec(t('Perioadă de probă', 'Trial'), form(trialOut, async () => flow(await post('Trial', { Email: trialMail.value, Plan: trialPlan.value, Locale: locale })),
        field('E-mail', trialMail), field('Plan', trialPlan), h('button', { textContent: t('Pornește proba', 'Start the trial') }))),
      sec(t('Cumpără o licență', 'Buy a license'), form(buyOut, async () => flow(await post('Checkout', { Email: buyMail.value, Kind: buyKind.value, Locale: locale })),
        field('E-mail', buyMail), field(t('Tip', 'Kind'), buyKind), h('button', { textContent: t('Cumpără', 'Buy') }))),
      sec(t('Activează o cheie', 'Activate a key'), form(keyOut, async () => status(await post('Activate', { Key: key.value.trim() })),
        field(t('Cheie', 'Key'), key), h('button', { textContent: t('Activează', 'Activate') }))),
      sec(t('Acțiuni', 'Actions'), [
        ['Check', t('Verifică acum', 'Check now')], ['Deactivate', t('Dezactivează pe acest server', 'Deactivate on this server')],
        ['Claim', t('Revendică licența plătită', 'Claim the paid license')], ['Rollback', t('Revino la versiunea permisă', 'Roll back')],
        ['Update', t('Actualizează', 'Update')], ['Forget', t('Uită licența', 'Forget the license')]].map(act), actOut),
      sec(t('Jurnal', 'Logs'),
        h('div', { className: 'checkboxContainer' }, h('label', {}, consent, ' ' + t('Trimite automat jurnalul de diagnostic', 'Send diagnostic logs automatically'))),
        form(logOut, async () => { const r = await post('Logs/Send', { Note: note.value || null }); return g(r, 'Status') + ' · ' + when(g(r, 'LastLogUploadAt')); },
          field(t('Notă', 'Note'), note), h('button', { textContent: t('Trimite jurnalul acum', 'Send logs now') })),
        form(tailOut, async () => { const r = await ApiClient.getJSON(url('Logs/Tail', { Lines: lines.value })); tail.textContent = g(r, 'Text'); return g(r, 'File') + ' · ' + g(r, 'TotalLines') + t(' linii', ' lines'); },
          field(t('Linii', 'Lines'), lines), h('button', { textContent: t('Arată finalul jurnalului', 'Show the log tail') })),
        tail,
        h('p', {}, t('Export: ', 'Export: '), exp('zip', false), ' · ', exp('gz', false), ' · ', exp('zip', true), ' · ', exp('gz', true))));
    load();
  });
}
