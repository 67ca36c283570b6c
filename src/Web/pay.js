'use strict';
(() => {
const ro = /^ro/i.test(navigator.language || '');
const t = (r, e) => ro ? r : e;
const g = (o, k) => o == null ? undefined : o[k[0].toUpperCase() + k.slice(1)] ?? o[k];
const h = (tag, p, ...kids) => { const e = document.createElement(tag); Object.assign(e, p); e.append(...kids.filter(k => k != null && k !== false)); return e; };
const q = new URLSearchParams(location.search);
const T = q.get('t') || null;
const app = document.getElementById('app');
const post = (u, b) => fetch('/Cashier/' + u, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(b) }).then(r => r.json());
const date = d => d ? new Date(d).toLocaleDateString(navigator.language) : '—';
const note = (cls, text) => h('p', { className: 'note ' + cls, textContent: text });
const E = {
  link: t('Linkul de plată lipsește sau nu mai este valabil. Cere unul nou mai jos.', 'The pay link is missing or no longer valid. Ask for a new one below.'),
  closed: t('Momentan nu se fac abonamente noi.', 'New subscriptions are not open right now.'),
  unavailable: t('Plata nu este disponibilă acum.', 'Payment is not available right now.'),
  invalid: t('Planul sau contul nu mai este valabil.', 'The plan or the account is no longer valid.'),
  error: t('Plata nu a putut porni. Încearcă din nou mai târziu.', 'The payment could not start. Please try again later.'),
  no_customer: t('Nu există încă o plată de administrat.', 'There is no payment to manage yet.')
};
const S = {
  none: t('fără abonament', 'no subscription'), incomplete: t('plată neterminată', 'payment incomplete'),
  incomplete_expired: t('plată expirată', 'payment expired'), trialing: t('perioadă de probă', 'trial'),
  active: t('activ', 'active'), past_due: t('plată restantă', 'payment overdue'), unpaid: t('neplătit', 'unpaid'),
  canceled: t('anulat', 'canceled'), paused: t('în pauză', 'paused'), grace: t('activ (perioadă de grație)', 'active (grace period)'),
  suspended: t('suspendat', 'suspended'), exempt: t('scutit de plată', 'exempt')
};
const msg = h('p', { className: 'note warn', hidden: true });
const say = code => { msg.textContent = E[code] || code; msg.hidden = false; };
const go = (u, b) => post(u, Object.assign({ T, Lang: navigator.language }, b))
  .then(r => g(r, 'url') ? location.assign(g(r, 'url')) : say(g(r, 'error') || 'error'), () => say('error'));

function draw(info) {
  const cur = (g(info, 'currency') || 'eur').toUpperCase();
  const acc = g(info, 'account');
  const closed = g(info, 'closed');
  const plans = g(info, 'plans') || [];
  const trial = g(info, 'trialDays');
  const qc = h('input', { value: q.get('qc') || '', autocomplete: 'off' });
  document.title = g(info, 'serviceName') || document.title;
  app.append(h('h1', { textContent: g(info, 'serviceName') || t('Abonament', 'Subscription') }));
  if (q.get('paid') === '1') app.append(note('ok', t('Mulțumim! Accesul pornește odată cu confirmarea plății.', 'Thank you! Access follows as soon as the payment is confirmed.')));
  if (g(info, 'linkInvalid')) app.append(note('warn', t('Acest link nu mai funcționează. Cere unul nou mai jos.', 'This link no longer works. Ask for a new one below.')));
  if (closed) app.append(note('', E[closed] || closed));
  app.append(msg);
  if (acc) {
    const row = (k, v) => v == null || v === false ? null : [h('dt', { textContent: k }), h('dd', { textContent: v })];
    const a = k => g(acc, k);
    const dl = h('dl', {}, ...[
      row(t('Utilizator', 'User'), a('username')),
      row(t('Abonament', 'Subscription'), S[a('status')] || a('status')),
      row(t('Acces', 'Access'), S[a('access')] || a('access')),
      row(t('Plătit până la', 'Paid until'), a('currentPeriodEnd') && date(a('currentPeriodEnd'))),
      row(t('Probă până la', 'Trial until'), a('trialEnd') && date(a('trialEnd'))),
      row(t('Anulare', 'Cancellation'), a('cancelAtPeriodEnd') && t('la sfârșitul perioadei', 'at the end of the period')),
      row('Quick Connect', a('quickConnectError'))
    ].filter(Boolean).flat());
    app.append(h('section', {}, h('h2', { textContent: t('Contul tău', 'Your account') }), dl,
      a('hasCustomer') && h('button', { textContent: t('Administrează plata', 'Manage payment'), onclick: () => go('Portal', {}) })));
  }
  if (plans.length) {
    const sec = h('section', {}, h('h2', { textContent: t('Alege un plan', 'Choose a plan') }));
    if (trial > 0 && (!acc || g(acc, 'trialAvailable'))) sec.append(note('', t(`Primele ${trial} zile sunt gratuite.`, `The first ${trial} days are free.`)));
    for (const p of plans) {
      const n = g(p, 'devices'), y = g(p, 'interval') === 'year';
      sec.append(h('button', {
        className: 'plan',
        textContent: `${n} ${n === 1 ? t('dispozitiv', 'device') : t('dispozitive', 'devices')} · ${(g(p, 'amount') / 100).toFixed(2)} ${cur} / ${y ? t('an', 'year') : t('lună', 'month')}`,
        onclick: () => go('Checkout', { PlanId: g(p, 'id'), QuickConnectCode: qc.value.trim() || null })
      }));
    }
    sec.append(h('label', { textContent: t('Cod Quick Connect (opțional)', 'Quick Connect code (optional)') }, qc));
    app.append(sec);
  }
  if (T && !g(info, 'linkInvalid')) {
    app.append(h('section', {}, h('h2', { textContent: t('Linkul tău', 'Your link') }),
      h('p', { textContent: t('Scanează codul ca să deschizi pagina pe telefon.', 'Scan the code to open this page on a phone.') }),
      h('img', { className: 'qr', src: '/Cashier/Qr?t=' + encodeURIComponent(T), alt: 'QR' })));
  }
  const login = h('input', { placeholder: t('Utilizator sau e-mail', 'Username or e-mail'), required: true });
  const done = note('ok', t('Dacă te-am găsit, linkul a plecat pe e-mail.', 'If we found you, the link is on its way by e-mail.'));
  done.hidden = true;
  app.append(h('section', {}, h('h2', { textContent: t('Cere un link nou', 'Ask for a new link') }),
    h('form', { onsubmit: e => { e.preventDefault(); post('RequestLink', { Login: login.value }).catch(() => 0).then(() => { done.hidden = false; }); } },
      login, h('button', { textContent: t('Trimite-mi linkul', 'Send me my link') })), done));
}

fetch('/Cashier/Info' + (T ? '?t=' + encodeURIComponent(T) : ''))
  .then(r => r.json()).then(draw, () => app.append(note('warn', E.unavailable)));
})();
