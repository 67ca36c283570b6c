const ro = /^ro/i.test(navigator.language || '');
const t = (r, e) => ro ? r : e;
const lc = k => k[0].toLowerCase() + k.slice(1);
const g = (o, k) => o == null ? undefined : o[k] ?? o[lc(k)];
const key = (o, k) => k in o || !(lc(k) in o) ? k : lc(k);
const h = (tag, p, ...kids) => { const e = document.createElement(tag); Object.assign(e, p); e.append(...kids.flat(9).filter(k => k != null && k !== false)); return e; };
const id = 'f49a56d3-fde3-47ea-aa81-3ce886385456';
const url = p => ApiClient.getUrl('Cashier/' + p);
const get = p => ApiClient.getJSON(url(p));
const post = (p, b) => ApiClient.ajax({ type: 'POST', url: url(p), data: JSON.stringify(b || {}), contentType: 'application/json', dataType: 'json' });
const fail = async e => typeof e?.text === 'function' ? (await e.text().catch(() => '')) || e.status + ' ' + e.statusText : String(e?.message || e);
const when = d => d ? new Date(d).toLocaleString() : '—';
const yes = v => v ? t('da', 'yes') : t('nu', 'no');
const money = (a, c) => ((a || 0) / 100).toFixed(2) + ' ' + (c || 'eur').toUpperCase();
const table = (head, rows) => h('table', {}, head && h('tr', {}, head.map(x => h('th', { textContent: x }))), rows.map(r => h('tr', {}, r.map(c => h('td', {}, c ?? '')))));
const sec = (title, ...kids) => h('div', { className: 'verticalSection' }, h('h3', { className: 'sectionTitle', textContent: title }), kids);
const out = () => h('p', { className: 'fieldDescription' });
const show = async (o, run) => { o.textContent = '…'; try { const r = await run(); o.replaceChildren(...[].concat(g(r, 'Message') ?? r).filter(x => x != null && x !== false)); } catch (e) { o.textContent = await fail(e); } };
const field = (label, i) => h('div', { className: 'inputContainer' }, h('label', {}, label, h('br'), i));
const check = (label, i) => h('div', { className: 'checkboxContainer' }, h('label', {}, i, ' ' + label));
const btn = (label, onclick) => h('button', { type: 'button', className: 'raised emby-button', textContent: label, onclick });
const CLOSED = { closed: t('închis pentru abonamente noi', 'closed for new subscriptions'), unavailable: t('plata nu e disponibilă', 'payment unavailable') };
const REG = { ok: t('conectată', 'connected'), old: t('versiune veche', 'old version'), missing: t('lipsește', 'missing'), stopped: t('oprită', 'stopped') };
const ERR = { user_missing: t('Utilizatorul nu mai există.', 'The user no longer exists.'), admin: t('Administratorii nu plătesc.', 'Administrators do not pay.'), not_found: t('Nu e abonat.', 'Not a subscriber.') };
const ACT = {
  manage: t('Gestionează', 'Manage'), unmanage: t('Nu mai gestiona', 'Stop managing'), exempt: t('Scutește', 'Exempt'),
  unexempt: t('Anulează scutirea', 'Unexempt'), suspend: t('Suspendă', 'Suspend'), resume: t('Reia', 'Resume'),
  link: t('Link de plată', 'Pay link'), email: t('Trimite linkul', 'E-mail the link')
};
const FIELDS = [
  ['Enabled', 'b', 'Activat', 'Enabled'],
  ['ServiceName', 's', 'Numele serviciului', 'Service name'],
  ['PublicUrl', 's', 'Adresa publică a serverului (https://…)', 'The server\'s public address (https://…)'],
  ['Currency', 's', 'Moneda (eur, ron, usd…)', 'Currency (eur, ron, usd…)'],
  ['TrialDays', 'n', 'Zile de probă gratuită', 'Free trial days'],
  ['AllowPromotionCodes', 'b', 'Coduri promoționale la plată', 'Promotion codes at checkout'],
  ['CollectBillingAddress', 'b', 'Cere adresa de facturare', 'Ask for the billing address'],
  ['AutomaticTax', 'b', 'Taxe calculate de Stripe Tax', 'Tax calculated by Stripe Tax'],
  ['GraceDays', 'n', 'Zile de grație după o plată ratată', 'Grace days after a missed payment'],
  ['DeleteSuspendedAfterDays', 'n', 'Șterge conturile suspendate după (zile)', 'Delete suspended accounts after (days)'],
  ['EnforceStreamLimit', 'b', 'Limitează redările simultane la plan', 'Limit simultaneous streams to the plan'],
  ['NotifyAdminOnPayment', 'b', 'Anunță adminul la plată', 'Notify the admin of payments'],
  ['NotifyAdminOnFailure', 'b', 'Anunță adminul la plată eșuată', 'Notify the admin of failed payments'],
  ['EmailUserOnSuspend', 'b', 'E-mail la suspendare', 'E-mail the user on suspension'],
  ['EmailUserOnReactivate', 'b', 'E-mail la reactivare', 'E-mail the user on reactivation'],
  ['EmailInvoiceUpcoming', 'b', 'E-mail înainte de factură', 'E-mail before an invoice'],
  ['InvoiceReminderDays', 'n', 'Cu câte zile înainte', 'Days before'],
  ['EmailInvoiceFailed', 'b', 'E-mail la plată eșuată', 'E-mail on a failed payment'],
  ['EmailInvoicePaid', 'b', 'E-mail la plată reușită', 'E-mail on a paid invoice'],
  ['ReconcileMinutes', 'n', 'Reconciliere automată la (minute)', 'Automatic reconcile every (minutes)']
];

function input(o, k, type) {
  const K = key(o, k);
  const i = type === 'i'
    ? h('select', {}, h('option', { value: 'month', textContent: t('lunar', 'monthly') }), h('option', { value: 'year', textContent: t('anual', 'yearly') }))
    : h('input', { type: type === 'b' ? 'checkbox' : type === 's' ? 'text' : 'number', step: type === 'm' ? '0.01' : '1' });
  if (type === 'b') i.checked = !!o[K]; else i.value = type === 'm' ? (o[K] || 0) / 100 : o[K] ?? '';
  i.onchange = () => { o[K] = type === 'b' ? i.checked : type === 'm' ? Math.round(i.value * 100) : type === 'n' ? +i.value : i.value; };
  return i;
}

export default function (view) {
  view.addEventListener('viewshow', async () => {
    const root = view.querySelector('.cashier');
    const box = { status: h('div'), subs: h('div'), pays: h('div'), journal: h('div') };
    let cfg;
    const cur = () => g(cfg, 'Currency');
    const load = async (b, run) => { try { b.replaceChildren(...[].concat(await run())); } catch (e) { b.textContent = await fail(e); } };

    const status = () => load(box.status, async () => {
      const s = await get('Admin/Status');
      const v = k => g(s, k);
      return table(null, [
        [t('Licență', 'License'), v('Licensed') ? t('activă', 'active') : t('inactivă — ', 'inactive — ') + v('LicenseReason')],
        [t('Cheie Stripe', 'Stripe key'), (v('StripeKey') || '—') + (v('TestMode') ? ' (test)' : '')],
        ['Webhook', [v('WebhookEndpointId') || '—', t('secret: ', 'secret: ') + yes(v('WebhookSecretSet')), v('WebhookUrl')].filter(Boolean).join(' · ')],
        [t('Cont Stripe', 'Stripe account'), v('AccountId') || '—'],
        [t('Produs', 'Product'), v('ProductId') || '—'],
        [t('Portal', 'Portal'), v('PortalConfigurationId') || '—'],
        [t('Ultimul webhook', 'Last webhook'), when(v('LastWebhookAt'))],
        [t('Ultima reconciliere', 'Last reconcile'), when(v('LastReconcileAt')) + (v('LastReconcileError') ? ' — ' + v('LastReconcileError') : '')],
        [t('Înregistrare', 'Registration'), REG[v('Registration')] || v('Registration')],
        [t('Abonamente noi', 'New subscriptions'), CLOSED[v('Closed')] || t('deschise', 'open')],
        [t('Activi / suspendați', 'Active / suspended'), v('Active') + ' / ' + v('Suspended')],
        [t('Încasări lunare', 'Monthly revenue'), money(v('MonthlyRevenue'), cur())],
        ['Server', v('ServerId')]
      ]);
    });

    const act = (o, action, userId) => show(o, async () => {
      const r = await post('Admin/Subscriber', { Action: action, UserId: userId });
      const u = g(r, 'Url');
      subs(); status(); journal();
      return [ERR[g(r, 'Message')] || g(r, 'Message'), u && ' ', u && h('a', { href: u, target: '_blank', textContent: u })];
    });

    const subsOut = out();
    const subs = () => load(box.subs, async () => {
      const r = await get('Admin/Subscribers');
      const b = (a, u) => btn(ACT[a], () => act(subsOut, a, u));
      return [
        table([t('Utilizator', 'User'), 'Plan', t('Stare', 'Status'), t('Acces', 'Access'), t('Plătit până la', 'Paid until'), 'E-mail', t('Note', 'Notes'), ''],
          (g(r, 'Subscribers') || []).map(x => {
            const d = g(x, 'Data'), v = k => g(d, k), u = v('UserId');
            return [v('Username'), g(x, 'PlanLabel') || '—', v('Status'), v('Access'), when(v('CurrentPeriodEnd')), v('Email') || '—',
              [v('Exempt') && t('scutit', 'exempt'), v('ManualSuspend') && t('suspendat manual', 'suspended by hand'), g(x, 'UserMissing') && t('utilizator șters', 'user deleted'),
                g(x, 'Disabled') && t('dezactivat', 'disabled'), v('CancelAtPeriodEnd') && t('se anulează', 'cancels at period end'), v('QuickConnectError')].filter(Boolean).join(', '),
              h('span', {}, b('unmanage', u), b(v('Exempt') ? 'unexempt' : 'exempt', u), b(v('ManualSuspend') ? 'resume' : 'suspend', u), b('link', u), b('email', u))];
          })),
        h('h4', { textContent: t('Alți utilizatori', 'Other users') }),
        table(null, (g(r, 'Others') || []).map(x => [g(x, 'Name'), b('manage', g(x, 'Id'))]))
      ];
    });

    const pays = () => load(box.pays, async () => table([t('Data', 'Date'), t('Utilizator', 'User'), t('Sumă', 'Amount'), t('Rezultat', 'Outcome'), t('Factură', 'Invoice')],
      (await get('Admin/Payments')).map(p => [when(g(p, 'At')), g(p, 'Username') || g(p, 'UserId'), money(g(p, 'Amount'), g(p, 'Currency')), g(p, 'Outcome'),
        g(p, 'HostedInvoiceUrl') && h('a', { href: g(p, 'HostedInvoiceUrl'), target: '_blank', textContent: t('deschide', 'open') })])));

    const journal = () => load(box.journal, async () => table([t('Data', 'Date'), t('Tip', 'Kind'), t('Utilizator', 'User'), 'Text'],
      (await get('Admin/Journal')).map(j => [when(g(j, 'At')), g(j, 'Kind'), g(j, 'Username') || '', g(j, 'Text')])));

    Dashboard.showLoadingMsg();
    try { cfg = await ApiClient.getPluginConfiguration(id); } catch (e) { root.textContent = await fail(e); Dashboard.hideLoadingMsg(); return; }

    const secretsOut = out();
    const sk = h('input', { type: 'password', autocomplete: 'off' }), wh = h('input', { type: 'password', autocomplete: 'off' }), base = h('input', { type: 'text', placeholder: 'https://api.stripe.com/' });
    const secrets = h('form', { onsubmit: e => { e.preventDefault(); show(secretsOut, async () => { const r = await post('Admin/Secrets', { StripeSecretKey: sk.value || null, StripeWebhookSecret: wh.value || null, StripeApiBase: base.value || null }); sk.value = wh.value = ''; status(); return r; }); } },
      field(t('Cheia secretă (sk_… sau rk_…)', 'Secret key (sk_… or rk_…)'), sk),
      field(t('Secretul webhook-ului (whsec_…)', 'Webhook signing secret (whsec_…)'), wh),
      field(t('Adresa API Stripe', 'Stripe API base'), base),
      h('p', { className: 'fieldDescription', textContent: t('Un câmp gol păstrează valoarea salvată.', 'An empty field keeps the saved value.') }),
      h('button', { className: 'raised button-submit emby-button', textContent: t('Salvează cheile', 'Save the keys') }), secretsOut);

    const runOut = out();
    const full = h('input', { type: 'checkbox' });
    const run = (p, b) => show(runOut, async () => { const r = await post(p, b); status(); return r; });
    const actions = h('div', {},
      btn(t('Sincronizează produsul, prețurile și portalul', 'Sync product, prices and portal'), () => run('Admin/Sync')),
      btn(t('Creează webhook-ul', 'Create the webhook'), () => run('Admin/Webhook')),
      btn(t('Reconciliază acum', 'Reconcile now'), () => run('Admin/Reconcile', { Full: full.checked })),
      check(t('complet', 'full'), full), runOut);

    const plansBox = h('div');
    const plans = () => {
      const list = g(cfg, 'Plans');
      plansBox.replaceChildren(table([t('Interval', 'Interval'), t('Dispozitive', 'Devices'), t('Sumă', 'Amount') + ' (' + cur().toUpperCase() + ')', t('Activ', 'Active'), t('Preț Stripe', 'Stripe price'), ''],
        list.map((p, i) => [input(p, 'Interval', 'i'), input(p, 'Devices', 'n'), input(p, 'Amount', 'm'), input(p, 'Active', 'b'), g(p, 'StripePriceId') || '—',
          btn(t('Șterge', 'Remove'), () => { list.splice(i, 1); plans(); })])),
        btn(t('Adaugă plan', 'Add a plan'), () => { list.push({ Id: '', Interval: 'month', Devices: 1, Amount: 0, Active: true }); plans(); }));
    };
    plans();
    const row = ([k, ty, r, e]) => (ty === 'b' ? check : field)(t(r, e), input(cfg, k, ty));
    const settings = h('form', { onsubmit: e => {
      e.preventDefault();
      Dashboard.showLoadingMsg();
      ApiClient.updatePluginConfiguration(id, cfg).then(r => { Dashboard.processPluginConfigurationUpdateResult(r); status(); }, async x => { Dashboard.hideLoadingMsg(); Dashboard.alert(await fail(x)); });
    } },
    FIELDS.slice(0, 4).map(row),
    h('h4', { textContent: t('Planuri', 'Plans') }), plansBox,
    FIELDS.slice(4).map(row),
    h('button', { className: 'raised button-submit emby-button', textContent: t('Salvează setările', 'Save the settings') }));

    root.replaceChildren(
      h('p', {}, h('a', { href: '#/configurationpage?name=cashierlicense', textContent: t('Licența plugin-ului →', 'Plugin license →') })),
      sec(t('Stare', 'Status'), box.status),
      sec('Stripe', secrets),
      sec(t('Acțiuni Stripe', 'Stripe actions'), actions),
      sec(t('Setări', 'Settings'), settings),
      sec(t('Abonați', 'Subscribers'), subsOut, box.subs),
      sec(t('Plăți', 'Payments'), box.pays),
      sec(t('Jurnal', 'Journal'), box.journal));
    Dashboard.hideLoadingMsg();
    status(); subs(); pays(); journal();
  });
}
