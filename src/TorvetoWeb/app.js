// 拾遗网页：所有功能都走本机接口 /api/*（同源 Cookie torveto_local 带着本机令牌）。
'use strict';

const $ = (sel, root = document) => root.querySelector(sel);
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
const host = window.chrome && window.chrome.webview;
const post = msg => host ? host.postMessage(msg) : toast('这个操作要在拾遗窗口里用');

function toast(text) {
  const t = $('#toast');
  t.textContent = text;
  t.hidden = false;
  clearTimeout(toast.timer);
  toast.timer = setTimeout(() => { t.hidden = true; }, 3500);
}

// 请求本机接口。写请求一律带 application/json（ingest 用表单）；非 2xx 才算出错，抛出接口给的那句话。
async function api(path, method = 'GET', body) {
  const opts = { method, credentials: 'same-origin', headers: {} };
  if (body instanceof FormData) opts.body = body;
  else if (method !== 'GET' && method !== 'DELETE') {
    opts.headers['Content-Type'] = 'application/json';
    opts.body = JSON.stringify(body ?? {});
  }
  const resp = await fetch(path, opts);
  const data = await resp.json().catch(() => ({}));
  if (!resp.ok) {
    const message = data.error || data.message || ('请求失败 ' + resp.status);
    if (resp.status === 401 && message === '未登录') showLogin();
    const err = new Error(message);
    err.status = resp.status;
    throw err;
  }
  return data;
}

// 包一层：失败就提示，不打断页面。
const guard = fn => async (...args) => { try { await fn(...args); } catch (e) { toast(e.message); } };

function itemCard(it, onClick) {
  const div = document.createElement('div');
  div.className = 'item';
  div.innerHTML = `<b>${esc(it.title || '（无标题）')}</b>
    <div>${esc(it.summary)}</div>
    ${it.todo ? `<div class="todo">✓ ${esc(it.todo)}</div>` : ''}
    <div>${(it.tags || []).map(t => `<span class="tag">${esc(t)}</span>`).join('')}</div>
    <div class="meta">${new Date(it.created_at).toLocaleString()}${it.status === 'processing' ? ' · 正在整理…' : ''}${it.origin ? ' · ' + esc(it.origin) : ''}</div>`;
  if (onClick) div.addEventListener('click', () => onClick(it));
  return div;
}

// -------- 登录 --------

function showLogin() {
  $('#app').hidden = true;
  $('#login').hidden = false;
  guard(async () => {
    const saved = await api('/api/auth/saved-login');
    if (saved.remembered) $('#login-form').account.value = saved.account;
  })();
  guard(async () => {
    const p = await api('/api/auth/native/providers');
    const box = $('#native-providers');
    box.innerHTML = '';
    for (const pr of p.providers || []) {
      const b = document.createElement('button');
      b.type = 'button';
      b.textContent = '用 ' + (pr.name || pr.id) + ' 登录';
      b.addEventListener('click', guard(() => nativeLogin(pr.id)));
      box.append(b);
    }
  })();
  guard(async () => {
    const latest = await api('/api/auth/app/latest');
    $('#app-latest').textContent = latest.version ? '最新版本 ' + latest.version : (latest.message || '');
  })();
}

async function nativeLogin(provider) {
  const start = await api('/api/auth/native/start', 'POST', { provider });
  $('#native-status').textContent = '已在浏览器里打开登录页，完成后回到这里…';
  for (let i = 0; i < 150; i++) {
    await new Promise(r => setTimeout(r, 2000));
    let state = await api('/api/auth/native/poll', 'POST', { flow_id: start.flow_id });
    if (state.status === 'register') {
      const username = prompt('第一次登录，给自己起个用户名：');
      if (!username) break;
      state = await api('/api/auth/native/register', 'POST', { flow_id: start.flow_id, username });
    }
    if (state.status === 'complete') { $('#native-status').textContent = ''; return boot(); }
    if (state.status !== 'pending') break;
  }
  $('#native-status').textContent = '没有完成登录，可以再试一次。';
}

function formFlags(form) {
  return { keep_logged_in: !!form.keep_logged_in?.checked, remember_password: !!form.remember_password?.checked };
}

$('#login-form').addEventListener('submit', guard(async e => {
  e.preventDefault();
  const f = e.target;
  await api('/api/auth/login', 'POST', { account: f.account.value, password: f.password.value, ...formFlags(f) });
  await boot();
}));

$('#send-code').addEventListener('click', guard(async () => {
  const r = await api('/api/auth/send-code', 'POST', { email: $('#register-form').email.value });
  toast(r.message || '验证码已发送');
}));

$('#verify-code').addEventListener('click', guard(async () => {
  const f = $('#register-form');
  const r = await api('/api/auth/verify-code', 'POST', { email: f.email.value, code: f.code.value });
  toast(r.message || '验证码正确');
}));

$('#register-form').addEventListener('submit', guard(async e => {
  e.preventDefault();
  const f = e.target;
  await api('/api/auth/register-email', 'POST', {
    email: f.email.value, username: f.username.value, password: f.password.value, code: f.code.value, keep_logged_in: true,
  });
  await boot();
}));

// -------- 视图切换 --------

const views = { '': loadHome, library: loadLibrary, ask: loadAsk, digest: loadDigest, record: () => {}, settings: loadSettings };

function route() {
  const key = location.hash.replace(/^#/, '');
  const name = key in views ? key : '';
  document.querySelectorAll('.view').forEach(v => v.classList.toggle('shown', v.id === 'view-' + (name || 'home')));
  document.querySelectorAll('nav a').forEach(a => a.classList.toggle('active', a.getAttribute('href') === '#' + name));
  guard(views[name])();
}
window.addEventListener('hashchange', route);

// -------- 首页 --------

async function loadHome() {
  const [g, p, recent] = await Promise.all([api('/api/greeting'), api('/api/proactive'), api('/api/items?limit=6')]);
  $('#greeting').textContent = g.greeting || '今天想记点什么？';
  $('#proactive').innerHTML = (p.messages || []).map(m => `<div class="card">${esc(m)}</div>`).join('');
  const box = $('#recent');
  box.innerHTML = '';
  recent.items.forEach(it => box.append(itemCard(it, openFromHome)));
}

function openFromHome(it) { location.hash = 'library'; setTimeout(guard(() => showDetail(it.id)), 0); }

$('#ingest-form').addEventListener('submit', guard(async e => {
  e.preventDefault();
  const f = e.target;
  const data = new FormData();
  data.append('content', f.content.value);
  if (f.image.files[0]) data.append('image', f.image.files[0]);
  const status = $('#ingest-status');
  const r = await api('/api/ingest', 'POST', data);
  f.reset();
  status.textContent = r.message || '已收到，正在整理';
  let item = r;
  for (let i = 0; i < 60 && item.status === 'processing'; i++) {
    await new Promise(res => setTimeout(res, 1000));
    item = await api('/api/items/' + encodeURIComponent(r.id));
  }
  status.textContent = item.status === 'processing' ? '还在整理，稍后在记忆库里看' : '已整理：' + (item.title || '');
  await loadHome();
}));

// -------- 记忆库 --------

const lib = { offset: 0, limit: 20, selected: new Set(), items: [] };

async function loadLibrary() {
  const f = $('#library-filter');
  const [tags, meta] = await Promise.all([api('/api/tags'), api('/api/relations/meta')]);
  fillSelect(f.tag, '全部标签', ['待办', ...tags.tags.filter(t => t !== '待办')]);
  fillSelect(f.project_id, '全部项目', meta.projects.map(x => x.id));
  fillSelect(f.event_id, '全部事件', meta.events.map(x => x.id));
  await listLibrary();
}

function fillSelect(select, label, values) {
  const keep = select.value;
  select.innerHTML = `<option value="">${label}</option>` + values.map(v => `<option>${esc(v)}</option>`).join('');
  select.value = values.includes(keep) ? keep : '';
}

async function listLibrary() {
  const f = $('#library-filter');
  const qs = new URLSearchParams({ limit: lib.limit, offset: lib.offset });
  for (const k of ['q', 'tag', 'project_id', 'event_id']) if (f[k].value) qs.set(k, f[k].value);
  const r = await api('/api/items?' + qs);
  lib.items = r.items;
  const box = $('#library-list');
  box.innerHTML = '';
  for (const it of r.items) {
    const card = itemCard(it, x => guard(showDetail)(x.id));
    const check = document.createElement('input');
    check.type = 'checkbox';
    check.checked = lib.selected.has(it.id);
    check.addEventListener('click', ev => { ev.stopPropagation(); check.checked ? lib.selected.add(it.id) : lib.selected.delete(it.id); });
    card.prepend(check);
    box.append(card);
  }
  $('#page-info').textContent = `${r.total ? lib.offset + 1 : 0}–${lib.offset + r.items.length} / 共 ${r.total} 条`;
  $('#prev-page').disabled = lib.offset === 0;
  $('#next-page').disabled = !r.has_more;
}

$('#library-filter').addEventListener('submit', guard(async e => { e.preventDefault(); lib.offset = 0; await listLibrary(); }));
$('#prev-page').addEventListener('click', guard(async () => { lib.offset = Math.max(0, lib.offset - lib.limit); await listLibrary(); }));
$('#next-page').addEventListener('click', guard(async () => { lib.offset += lib.limit; await listLibrary(); }));
$('#merge-btn').addEventListener('click', guard(async () => {
  const ids = [...lib.selected];
  if (ids.length < 2 || ids.length > 5) return toast('请勾选 2~5 条');
  const merged = await api('/api/merge', 'POST', { ids });
  lib.selected.clear();
  toast('已合并为「' + merged.title + '」');
  await listLibrary();
  await showDetail(merged.id);
}));

const relationTypes = { related_to: '相关', derived_from: '源自', continues: '接续', contradicts: '矛盾', belongs_to: '属于' };

async function showDetail(id) {
  const ctx = await api('/api/items/' + encodeURIComponent(id) + '/context');
  const it = ctx.record;
  const box = $('#detail');
  box.hidden = false;
  const file = it.file_url
    ? ((it.mime_type || '').startsWith('image/') ? `<img class="preview" src="${esc(it.file_url)}" alt="">` : '')
      + `<div><a href="${esc(it.file_url)}" download="${esc(it.file_name || 'file')}">打开附件 ${esc(it.file_name || '')}</a></div>`
    : '';
  box.innerHTML = `${file}
    <form id="edit-form">
      <label>标题<input name="title" value="${esc(it.title)}"></label>
      <label>摘要<input name="summary" value="${esc(it.summary)}"></label>
      <label>内容<textarea name="content" rows="6">${esc(it.content)}</textarea></label>
      <label>标签（逗号分隔）<input name="tags" value="${esc((it.tags || []).join('，'))}"></label>
      <label>人物（逗号分隔）<input name="people" value="${esc((it.people || []).join('，'))}"></label>
      <label>日期<input name="event_date" value="${esc(it.event_date || '')}"></label>
      <label>待办<input name="todo" value="${esc(it.todo || '')}"></label>
      <div class="row"><button>保存修改</button><button type="button" id="delete-item" class="danger">删除</button></div>
    </form>
    <h3>关联</h3>
    <div id="relations">${ctx.relations.map(r => `<div class="row">${r.direction === 'out' ? '→' : '←'} ${esc(relationTypes[r.relation_type] || r.relation_type)}
      「${esc(r.record.title)}」${r.project_id ? ' · 项目 ' + esc(r.project_id) : ''}${r.event_id ? ' · 事件 ' + esc(r.event_id) : ''}
      <button type="button" data-rid="${esc(r.relation_id)}">移除</button></div>`).join('') || '<p class="muted">还没有关联</p>'}</div>
    <form id="relation-form" class="row">
      <select name="to_record_id">${[...ctx.before, ...ctx.after, ...lib.items].filter((o, i, all) => o.id !== id && all.findIndex(x => x.id === o.id) === i).map(o => `<option value="${esc(o.id)}">${esc(o.title)}</option>`).join('')}</select>
      <select name="relation_type">${Object.entries(relationTypes).map(([k, v]) => `<option value="${k}">${v}</option>`).join('')}</select>
      <input name="project_id" placeholder="项目（可空）"><input name="event_id" placeholder="事件（可空）">
      <button>添加关联</button>
    </form>
    <h3>前后记下的</h3>
    <div class="list" id="around"></div>`;
  [...ctx.before, ...ctx.after].forEach(o => $('#around', box).append(itemCard(o, x => guard(showDetail)(x.id))));

  const split = s => s.split(/[,，、]/).map(x => x.trim()).filter(Boolean);
  $('#edit-form', box).addEventListener('submit', guard(async e => {
    e.preventDefault();
    const f = e.target;
    await api('/api/items/' + encodeURIComponent(id), 'PATCH', {
      title: f.title.value, summary: f.summary.value, content: f.content.value,
      tags: split(f.tags.value), people: split(f.people.value), event_date: f.event_date.value, todo: f.todo.value,
    });
    toast('已保存');
    await listLibrary();
  }));
  $('#delete-item', box).addEventListener('click', guard(async () => {
    if (!confirm('删除这条记忆？')) return;
    await api('/api/items/' + encodeURIComponent(id), 'DELETE');
    box.hidden = true;
    await listLibrary();
  }));
  box.querySelectorAll('[data-rid]').forEach(b => b.addEventListener('click', guard(async () => {
    await api('/api/relations/' + encodeURIComponent(b.dataset.rid), 'DELETE');
    await showDetail(id);
  })));
  $('#relation-form', box).addEventListener('submit', guard(async e => {
    e.preventDefault();
    const f = e.target;
    await api('/api/items/' + encodeURIComponent(id) + '/relations', 'POST', {
      to_record_id: f.to_record_id.value, relation_type: f.relation_type.value,
      project_id: f.project_id.value || null, event_id: f.event_id.value || null,
    });
    await showDetail(id);
  }));
}

// -------- 问一问 --------

function renderAnswer(box, r) {
  box.innerHTML = `<div class="card"><pre>${esc(r.answer)}</pre>${r.confident === false ? '<p class="muted">（不太确定）</p>' : ''}</div>`;
  renderSources(box, r);
}

// 回答下面的引用和出处（问答和聊天共用）。
function renderSources(box, r) {
  if (r.references?.length) box.insertAdjacentHTML('beforeend', '<p class="muted">引用：' + r.references.map(x => esc(x.title)).join('；') + '</p>');
  const list = document.createElement('div');
  list.className = 'list';
  (r.sources || []).forEach(it => list.append(itemCard(it, openFromHome)));
  box.append(list);
}

async function loadAsk() {
  const h = await api('/api/chat/history');
  const log = $('#chat-log');
  log.innerHTML = '';
  h.messages.forEach(m => addChat(m.role, m.content));
}

function addChat(role, content) {
  $('#chat-log').insertAdjacentHTML('beforeend', `<div class="msg ${role === 'user' ? 'user' : ''}">${esc(content)}</div>`);
}

$('#ask-form').addEventListener('submit', guard(async e => {
  e.preventDefault();
  const f = e.target;
  const filters = {};
  if (f.from.value) filters.from = new Date(f.from.value + 'T00:00').toISOString();
  if (f.to.value) filters.to = new Date(f.to.value + 'T23:59:59').toISOString();
  if (f.tag.value) filters.tag = f.tag.value;
  if (f.todo_only.checked) filters.todo_only = true;
  $('#answer').textContent = '正在想…';
  renderAnswer($('#answer'), await api('/api/search', 'POST', { query: f.query.value, limit: 5, filters }));
}));

$('#chat-form').addEventListener('submit', guard(async e => {
  e.preventDefault();
  const input = e.target.message;
  const text = input.value.trim();
  if (!text) return;
  input.value = '';
  addChat('user', text);
  const messages = [...document.querySelectorAll('#chat-log .msg')].slice(-12)
    .map(m => ({ role: m.classList.contains('user') ? 'user' : 'assistant', content: m.textContent }));
  const r = await api('/api/chat', 'POST', { messages });
  addChat('assistant', r.answer);
  const sources = document.createElement('div');
  renderSources(sources, r);
  $('#chat-log').append(sources);
}));

$('#chat-clear').addEventListener('click', guard(async () => {
  const r = await api('/api/chat/clear', 'POST');
  $('#chat-log').innerHTML = '';
  toast('清掉了 ' + r.removed + ' 条');
}));

// -------- 回顾与提醒 --------

async function loadDigest() {
  const [d, rem] = await Promise.all([api('/api/digest'), api('/api/reminders')]);
  const box = $('#digest');
  box.innerHTML = `<div class="card"><b>这一周</b>：${d.count} 条，约 ${d.chars} 字 · 心情「${esc(d.mood.label)}」<div class="muted">${esc(d.mood.note)}</div><pre>${esc(d.summary)}</pre></div>
    <h3>没做完的</h3>${d.open_items.map(t => `<div class="row"><span class="todo">${esc(t.todo)}</span><span class="muted">${esc(t.title)} · ${esc(t.category)}</span>
      <button type="button" data-todo="${esc(t.id)}" data-action="done">做完了</button><button type="button" data-todo="${esc(t.id)}" data-action="keep">明天再说</button>
      <select data-rate="${esc(t.id)}"><option value="">做得怎么样</option><option>做成了</option><option>一般</option><option>没做成</option></select></div>`).join('') || '<p class="muted">没有</p>'}
    <h3>做成了的</h3>${d.done.map(x => `<div>✓ ${esc(x.text)} <span class="muted">${new Date(x.done_at).toLocaleDateString()}${x.how ? ' · ' + esc(x.how) : ''}</span></div>`).join('') || '<p class="muted">没有</p>'}
    <h3>以前的周报</h3>${d.past.map(p => `<div class="row"><button type="button" data-past="${esc(p.id)}">${esc(p.title)}</button><span class="muted">${new Date(p.created_at).toLocaleDateString()}</span></div>`).join('') || '<p class="muted">没有</p>'}
    <pre id="past-report" hidden></pre>
    <h3>本周记下的</h3>`;
  const list = document.createElement('div');
  list.className = 'list';
  d.items.forEach(it => list.append(itemCard(it, openFromHome)));
  box.append(list);
  box.querySelectorAll('[data-todo]').forEach(b => b.addEventListener('click', guard(async () => {
    await api('/api/review/todo', 'POST', { id: b.dataset.todo, action: b.dataset.action });
    await loadDigest();
  })));
  box.querySelectorAll('[data-rate]').forEach(s => s.addEventListener('change', guard(async () => {
    if (!s.value) return;
    await api('/api/review/todo', 'POST', { id: s.dataset.rate, action: 'rate', rating: s.value });
    await loadDigest();
  })));
  box.querySelectorAll('[data-past]').forEach(b => b.addEventListener('click', () => {
    const pre = $('#past-report', box);
    pre.textContent = d.past.find(p => p.id === b.dataset.past).content;
    pre.hidden = false;
  }));
  renderReminders(rem);
}

function renderReminders(rem) {
  const box = $('#reminders');
  box.innerHTML = rem.total ? '' : '<p class="muted">现在没有要提醒的待办</p>';
  for (const g of rem.groups) {
    box.insertAdjacentHTML('beforeend', `<h4>${esc(g.category)}</h4>`);
    for (const x of g.items) {
      const row = document.createElement('div');
      row.className = 'row';
      row.innerHTML = `<span class="todo">${esc(x.todo || x.title)}</span><span class="muted">${x.event_date ? esc(x.event_date) + ' · ' : ''}${x.next_at ? '下次 ' + new Date(x.next_at).toLocaleString() : ''}</span>
        <button type="button">做完了</button><button type="button">30 分钟后</button>`;
      const [done, snooze] = row.querySelectorAll('button');
      done.addEventListener('click', guard(async () => renderReminders((await api('/api/reminders/done', 'POST', { id: x.id })).data)));
      snooze.addEventListener('click', guard(async () => { await api('/api/reminders/snooze', 'POST', { ids: [x.id], minutes: 30 }); renderReminders(await api('/api/reminders')); }));
      box.append(row);
    }
  }
}

$('#reminder-tick').addEventListener('click', guard(async () => renderReminders((await api('/api/reminders/tick', 'POST')).data)));
$('#reminder-fire').addEventListener('click', guard(async () => toast('已弹出 ' + (await api('/api/reminders/fire', 'POST')).count + ' 项提醒')));
$('#report-btn').addEventListener('click', guard(async () => {
  $('#report').textContent = '正在写周报…';
  $('#report').textContent = (await api('/api/review/report', 'POST')).text;
}));

// -------- 录音（宿主 RecordingHost 推 record-state） --------

let recordState = { status: '点下面的按钮开始录音。' }; // 宿主推来 record-state 之前的空闲状态
$('#record-start').addEventListener('click', () => post({ type: 'record-start' }));
$('#record-stop').addEventListener('click', () => post({ type: 'record-stop' }));
if (host) host.addEventListener('message', e => {
  if (e.data && e.data.type === 'record-state') { recordState = e.data.state || {}; renderRecord(); }
});

function renderRecord() {
  const s = recordState;
  $('#record-status').textContent = (s.error ? '出错：' + s.error + ' · ' : '') + (s.status || '') + (s.saved ? ' · 已保存到记忆库' : '') + (s.segments ? ` · ${s.segments} 段` : '');
  $('#record-transcript').textContent = s.transcript || '';
  $('#record-summary').textContent = s.summary || '';
  $('#record-start').disabled = !!(s.recording || s.busy);
  $('#record-stop').disabled = !s.recording;
}
renderRecord();

setInterval(() => {
  const s = recordState;
  if (!s.recording || !s.startedAt) { $('#record-elapsed').textContent = ''; return; }
  const sec = Math.max(0, Math.floor((Date.now() - Date.parse(s.startedAt)) / 1000));
  $('#record-elapsed').textContent = `${Math.floor(sec / 60)}:${String(sec % 60).padStart(2, '0')}`;
}, 1000);

// -------- 设置 --------

const settingFlags = ['reminder_enabled', 'proactive_chat', 'auto_tidy', 'ai_use_proxy', 'island_enabled', 'island_auto_start'];

async function loadSettings() {
  const [s, sync, island] = await Promise.all([api('/api/settings'), api('/api/sync/status'), api('/api/island/status')]);
  const f = $('#settings-form');
  settingFlags.forEach(k => { f[k].checked = !!s[k]; });
  f.sync_interval_minutes.value = s.sync_interval_minutes;
  // 这两项是推算出来的，记下原值，保存时只在用户改过才提交
  f.ai_proxy_base_url.value = f.ai_proxy_base_url.defaultValue = s.ai_proxy_base_url || '';
  f.island_path.value = f.island_path.defaultValue = s.island_executable || '';
  showSync(sync);
  showIsland(island);
}

function showSync(s) {
  $('#sync-status').textContent = s.enabled
    ? `上次同步 ${s.lastSyncUtc ? new Date(s.lastSyncUtc).toLocaleString() : '还没有'} · 上传 ${s.lastPushed} · 下载 ${s.lastPulled}${s.lastError ? ' · ' + s.lastError : ''}`
    : (s.error || '同步没开：需要登录云端账号');
}

function showIsland(s) {
  $('#island-status').textContent = `灵动岛：${s.status}${s.running ? '（运行中）' : ''}${s.last_error ? ' · ' + s.last_error : ''}`;
}

$('#settings-form').addEventListener('submit', guard(async e => {
  e.preventDefault();
  const f = e.target;
  const body = { sync_interval_minutes: Number(f.sync_interval_minutes.value) };
  for (const k of ['ai_proxy_base_url', 'island_path']) if (f[k].value !== f[k].defaultValue) body[k] = f[k].value;
  settingFlags.forEach(k => { body[k] = f[k].checked; });
  await api('/api/settings', 'POST', body);
  toast('设置已保存');
  await loadSettings();
}));

$('#ai-ping').addEventListener('click', guard(async () => {
  $('#ai-result').textContent = '测试中…';
  const r = await api('/api/ai/ping');
  $('#ai-result').textContent = (r.ok ? `可用，${r.elapsed_ms} ms：` : '不可用：') + (r.detail || '');
}));
$('#sync-now').addEventListener('click', guard(async () => { showSync((await api('/api/sync/now', 'POST')).status); toast('同步完成'); }));
document.querySelectorAll('[data-island]').forEach(b => b.addEventListener('click', guard(async () => {
  const r = await api('/api/island/control', 'POST', { action: b.dataset.island });
  toast(r.ok ? '灵动岛：' + r.status : '灵动岛操作没成功：' + (r.last_error || r.status));
  showIsland(await api('/api/island/status'));
})));
$('#export-btn').addEventListener('click', guard(async () => {
  const data = await api('/api/export');
  post({ type: 'export-file', name: `torveto-export-${new Date().toISOString().slice(0, 10)}.json`, content: JSON.stringify(data, null, 2), mime: 'application/json' });
}));
$('#data-dir-btn').addEventListener('click', () => post({ type: 'open-data-dir' }));
// 退出或注销后重新载入页面，清掉上一个账号留在页面里的内容（本机 Cookie 仍有效）
$('#logout-btn').addEventListener('click', guard(async () => { await api('/api/auth/logout', 'POST'); location.reload(); }));
$('#delete-account').addEventListener('click', guard(async () => {
  if (!confirm('注销账号会删掉云端账号和本机记忆，确定吗？')) return;
  await api('/api/auth/delete', 'POST', { password: $('#delete-password').value });
  location.reload();
}));

// 外链交给宿主用系统浏览器打开。
document.addEventListener('click', e => {
  const a = e.target.closest && e.target.closest('a[href^="http"]');
  if (a && !a.href.startsWith(location.origin)) { e.preventDefault(); post({ type: 'open-external', url: a.href }); }
});

// -------- 启动 --------

async function boot() {
  if (location.search) history.replaceState(null, '', location.pathname + location.hash); // ?k= 已换成 Cookie
  try {
    const health = await api('/api/health');
    if (!health.ai_enabled) toast('AI 还没配置，问答会退化为关键词匹配');
  } catch (e) {
    document.body.textContent = e.status === 401 ? '本机令牌失效，请关掉拾遗窗口重新打开。' : '连不上本机服务：' + e.message;
    return;
  }
  const me = await api('/api/auth/me');
  if (!me.authenticated) return showLogin();
  $('#login').hidden = true;
  $('#app').hidden = false;
  $('#who').textContent = me.username || me.email || '';
  route();
}

boot();
