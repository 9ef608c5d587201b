/*
 * Builds the complete HTML, CSS and JavaScript for a tablet page that mirrors a treatment session
 * over the local network. The left pane shows record tabs and the right pane holds a free-text
 * sheet. The page's script polls /api/state with the session token and its last data version,
 * posts sheet edits to /api/sheet 280 ms after the last keystroke, and asks /api/convert to turn
 * the sheet into a note or a new documentation. A 403 or 410 reply from the state or sheet
 * endpoints stops both timers, clears the held data and replaces the page with a closed-session
 * notice.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Windows;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Returns a single interpolated verbatim string with two holes. The first is token, which
        /// is written as-is between quotes into the script's TOKEN constant and appended as the t
        /// parameter of every fetch. The second is showBegleiter, which only sets the inline
        /// display of the Begleiter tab button, so false gives display:none and hides that button.
        /// Because the string is $@, every literal brace in the CSS and script is doubled, so {{
        /// becomes {. Every literal double quote is also doubled. A single brace added here would
        /// be taken as an interpolation hole. Likewise, ${{x}} in a template literal becomes ${x}
        /// in the page.
        /// </summary>
        private static string BuildTabletWebAppHtml(string token, bool showBegleiter = true)
        {
            // In the emitted script, a poll first pushes pending sheet text when typing has
            // paused, so edits made during a network drop are not overwritten. The sheet is
            // replaced from the server only when nothing is pending and sheetVersion differs. The
            // left tab re-renders only on a full reply (deltaOnly false) with a new dataVersion,
            // or when forced with dv=0. Example: three failed polls in a row turn the badge to its
            // warning state, and each retry then waits 1500 ms instead of 1000 ms. Snippet buttons
            // store their text in _snippets by index, and that array is rebuilt on each render.
            return
$@"<!DOCTYPE html>
<html lang=""de"">
<head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no, viewport-fit=cover""/>
<title>SolreTo · Behandlungs-Spiegelung (Lokal &amp; DSGVO-konform)</title>
<style>
  :root {{
    --bg: #0f172a;
    --card: #1e293b;
    --card-alt: #263349;
    --border: #334155;
    --text: #f8fafc;
    --muted: #94a3b8;
    --accent: #3a5a40;
    --accent-light: #5a8f69;
    --danger: #ef4444;
    --warning: #f59e0b;
    --success: #10b981;
  }}
  * {{ box-sizing: border-box; -webkit-tap-highlight-color: transparent; }}
  html, body {{
    margin: 0; padding: 0; height: 100%; height: 100dvh; width: 100%;
    font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, sans-serif;
    background: var(--bg); color: var(--text); overflow: hidden;
  }}
  .app {{
    display: flex; flex-direction: column; height: 100%; height: 100dvh; width: 100%;
    padding: 10px; padding-bottom: calc(12px + env(safe-area-inset-bottom, 0px)); gap: 10px;
    overflow: hidden;
  }}
  .topbar {{
    display: flex; align-items: center; justify-content: space-between; gap: 10px;
    background: var(--card); border: 1px solid var(--border); border-radius: 12px; padding: 10px 14px;
    flex-wrap: wrap; flex-shrink: 0;
  }}
  .pat-info {{ display: flex; align-items: center; gap: 10px; }}
  .avatar {{
    width: 38px; height: 38px; border-radius: 50%; background: var(--accent);
    display: flex; align-items: center; justify-content: center; font-weight: 700; font-size: 15px;
  }}
  .pat-name {{ font-size: 16px; font-weight: 700; }}
  .pat-sub {{ font-size: 12px; color: var(--muted); }}
  .cave-pill {{
    background: rgba(239,68,68,0.12); border: 1px solid rgba(239,68,68,0.35);
    color: #fca5a5; padding: 3px 8px; border-radius: 6px; font-size: 11.5px; font-weight: 700;
  }}
  .mode-group {{
    display: flex; background: var(--bg); border: 1px solid var(--border); border-radius: 8px; padding: 3px; gap: 3px;
  }}
  .mode-btn {{
    border: none; background: transparent; color: var(--text); padding: 7px 12px; border-radius: 6px;
    font-size: 12.5px; font-weight: 600; cursor: pointer;
  }}
  .mode-btn.active {{ background: var(--accent); color: #fff; }}
  .sync-badge {{
    display: flex; align-items: center; gap: 6px; font-size: 12px; font-weight: 600;
    color: var(--success); background: rgba(16,185,129,0.12); border: 1px solid rgba(16,185,129,0.35);
    padding: 5px 11px; border-radius: 999px; transition: all 0.2s ease;
  }}
  .sync-badge.warn {{
    color: #fcd34d; background: rgba(245,158,11,0.16); border-color: rgba(245,158,11,0.45);
  }}
  .dot {{ width: 8px; height: 8px; border-radius: 50%; background: var(--success); }}
  .sync-badge.warn .dot {{ background: var(--warning); }}
  .main {{
    flex: 1 1 0; display: grid;
    grid-template-columns: minmax(0, 1fr) minmax(0, 1fr);
    grid-template-rows: minmax(0, 1fr);
    gap: 10px; min-height: 0; overflow: hidden;
  }}
  .main.left-full {{ grid-template-columns: minmax(0, 1fr); }}
  .main.left-full .right-pane {{ display: none; }}
  .main.right-full {{ grid-template-columns: minmax(0, 1fr); }}
  .main.right-full .left-pane {{ display: none; }}
  .pane {{
    background: var(--card); border: 1px solid var(--border); border-radius: 12px;
    display: flex; flex-direction: column; height: 100%; min-height: 0; max-height: 100%; overflow: hidden;
  }}
  .pane-header {{
    display: flex; align-items: center; justify-content: space-between; gap: 8px;
    padding: 8px 12px; background: rgba(15,23,42,0.45); border-bottom: 1px solid var(--border); flex-shrink: 0;
  }}
  .tabs {{
    display: flex; gap: 5px; flex-wrap: wrap;
  }}
  .tab-btn {{
    border: 1px solid var(--border); background: transparent; color: var(--text);
    padding: 6px 10px; border-radius: 7px; font-size: 12px; font-weight: 600; white-space: nowrap; cursor: pointer;
  }}
  .tab-btn.active {{ background: var(--accent); border-color: var(--accent-light); color: #fff; }}
  .pane-body {{
    flex: 1 1 0; min-height: 0; overflow-y: auto; overflow-x: hidden;
    padding: 12px 12px 56px 12px; -webkit-overflow-scrolling: touch; overscroll-behavior: contain;
  }}
  .section-card {{
    background: var(--card-alt); border: 1px solid var(--border); border-radius: 9px;
    padding: 12px; margin-bottom: 10px;
  }}
  .section-header-row {{
    display: flex; align-items: center; justify-content: space-between; gap: 8px; margin-bottom: 8px;
  }}
  .section-title {{ font-size: 11.5px; font-weight: 700; color: #86efac; text-transform: uppercase; margin: 0; }}
  .item-row {{
    background: rgba(15,23,42,0.45); border: 1px solid var(--border); border-radius: 8px;
    padding: 10px 12px; margin-bottom: 8px; display: flex; justify-content: space-between; align-items: center; gap: 10px;
  }}
  .copy-btn {{
    border: 1px solid var(--accent-light);
    background: rgba(255,255,255,0.06);
    color: var(--text);
    border-radius: 8px;
    padding: 7px 12px;
    min-height: 34px;
    font-size: 12.5px;
    font-weight: 600;
    cursor: pointer;
    flex-shrink: 0;
    display: inline-flex;
    align-items: center;
    gap: 5px;
    white-space: nowrap;
    transition: background 0.15s ease, transform 0.1s ease, border-color 0.15s ease;
  }}
  .copy-btn:active {{
    transform: scale(0.97);
    background: var(--accent);
  }}
  .copy-btn.copied {{
    background: rgba(16,185,129,0.28);
    border-color: var(--success);
    color: #6ee7b7;
  }}
  .copy-btn.in-sheet {{
    background: rgba(16,185,129,0.16);
    border-color: rgba(16,185,129,0.65);
    color: #6ee7b7;
  }}
  .item-row.in-sheet {{
    border-color: rgba(16,185,129,0.45);
    background: rgba(16,185,129,0.06);
  }}
  .chip-bar {{
    display: flex; gap: 6px; padding: 7px 12px; border-bottom: 1px solid var(--border); overflow-x: auto; align-items: center; flex-shrink: 0;
  }}
  .chip-btn {{
    border: 1px solid var(--border); background: var(--card-alt); color: var(--text);
    border-radius: 7px; padding: 6px 10px; font-size: 12px; font-weight: 600; white-space: nowrap; cursor: pointer;
    transition: all 0.15s ease;
  }}
  .chip-btn.in-sheet {{
    background: rgba(16,185,129,0.16);
    border-color: rgba(16,185,129,0.65);
    color: #6ee7b7;
  }}
  .sheet-wrap {{ flex: 1 1 0; display: flex; padding: 10px; min-height: 0; }}
  textarea#sheet {{
    width: 100%; height: 100%; resize: none; border: 1px solid var(--border); border-radius: 10px;
    background: #131c2e; color: var(--text); padding: 14px 14px 36px 14px; font-size: 15px; line-height: 1.55;
    font-family: inherit; outline: none; -webkit-overflow-scrolling: touch;
  }}
  textarea#sheet::placeholder {{ color: rgba(148, 163, 184, 0.35); font-style: italic; }}
  textarea#sheet:focus {{ border-color: var(--accent-light); }}
  .pane-footer {{
    display: flex; align-items: center; justify-content: space-between; gap: 8px;
    padding: 10px 12px; border-top: 1px solid var(--border); background: rgba(15,23,42,0.45); flex-wrap: wrap; flex-shrink: 0;
  }}
  .btn-action {{
    border: 1px solid var(--border); background: var(--card-alt); color: var(--text);
    padding: 9px 14px; border-radius: 8px; font-size: 13px; font-weight: 600; cursor: pointer;
  }}
  .btn-primary {{
    border: 1px solid var(--accent-light); background: var(--accent); color: #fff;
    padding: 9px 16px; border-radius: 8px; font-size: 13px; font-weight: 700; cursor: pointer;
  }}
  .quote-block {{
    border-left: 3.5px solid var(--accent-light);
    background: rgba(90, 143, 105, 0.14);
    padding: 5px 10px;
    margin: 4px 0;
    border-radius: 2px 6px 6px 2px;
    white-space: pre-wrap;
  }}
</style>
</head>
<body>
<div class=""app"" id=""appRoot"">
  <div class=""topbar"">
    <div class=""pat-info"">
      <div class=""avatar"" id=""patInitials"">P</div>
      <div>
        <div style=""display:flex;align-items:center;gap:8px;flex-wrap:wrap;"">
          <span class=""pat-name"" id=""patName"">Patient wird geladen…</span>
          <span class=""cave-pill"" id=""patCave"" style=""display:none;""></span>
        </div>
        <div class=""pat-sub"" id=""patSub"">100 % Lokale WLAN-Direktverbindung (DSGVO-konform)</div>
      </div>
    </div>

    <div class=""mode-group"">
      <button class=""mode-btn"" id=""btnModeLeft"" onclick=""setLayout('left')"">◧ Akte Vollbild</button>
      <button class=""mode-btn active"" id=""btnModeSplit"" onclick=""setLayout('split')"">◫ Split-Screen</button>
      <button class=""mode-btn"" id=""btnModeRight"" onclick=""setLayout('right')"">◨ Blatt Vollbild</button>
    </div>

    <div style=""display:flex;align-items:center;gap:8px;"">
      <div class=""sync-badge"" id=""syncBadge"">
        <span class=""dot""></span>
        <span id=""syncText"">Live-Sync aktiv (WLAN)</span>
      </div>
      <button class=""copy-btn"" style=""padding:5px 10px;min-height:30px;font-size:11.5px;border-color:var(--border);"" onclick=""manualEndSession()"" title=""Spiegelung auf diesem Tablet schließen"">🔒 Schließen</button>
    </div>
  </div>

  <div class=""main"" id=""mainGrid"">
    <!-- LINKE SEITE: AKTE -->
    <div class=""pane left-pane"">
      <div class=""pane-header"">
        <div class=""tabs"">
          <button class=""tab-btn active"" onclick=""setTab('spickzettel', this)"">📋 Spickzettel</button>
          <button class=""tab-btn"" onclick=""setTab('anamnese', this)"">📝 Anamnese</button>
          <button class=""tab-btn"" onclick=""setTab('naturatrack', this)"">⏳ NaturaTrack</button>
          <button class=""tab-btn"" onclick=""setTab('doku', this)"">📖 Doku</button>
          <button class=""tab-btn"" onclick=""setTab('notes', this)"">🗒️ Notizen</button>
          <button class=""tab-btn"" style=""display:{(showBegleiter ? "inline-block" : "none")};"" onclick=""setTab('begleiter', this)"">📱 Begleiter</button>
        </div>
        <button class=""copy-btn"" id=""btnLeftFullToggle"" onclick=""toggleLeftFull()"">⛶ Vollbild</button>
      </div>
      <div class=""pane-body"" id=""leftContent""></div>
    </div>

    <!-- RECHTE SEITE: LEERES BLATT -->
    <div class=""pane right-pane"">
      <div class=""pane-header"">
        <div style=""font-weight:700;font-size:14px;"">✍️ Leeres Blatt · Aktuelle Behandlung</div>
        <div style=""display:flex;align-items:center;gap:8px;"">
          <input type=""date"" id=""treatDate"" onchange=""onSheetInput()"" style=""background:#131c2e;color:#fff;border:1px solid #334155;border-radius:6px;padding:4px 8px;font-size:12px;""/>
          <button class=""copy-btn"" id=""btnRightFullToggle"" onclick=""toggleRightFull()"">⛶ Vollbild</button>
        </div>
      </div>

      <div class=""chip-bar"">
        <button class=""chip-btn"" data-heading=""Anamnese / Verlauf:"" data-orig-label=""+ Anamnese / Verlauf"" onclick=""insertHeading('Anamnese / Verlauf:')"">+ Anamnese / Verlauf</button>
        <button class=""chip-btn"" data-heading=""Befund / Untersuchung:"" data-orig-label=""+ Befund / Status"" onclick=""insertHeading('Befund / Untersuchung:')"">+ Befund / Status</button>
        <button class=""chip-btn"" data-heading=""Durchgeführte Behandlung / Therapie:"" data-orig-label=""+ Therapie / Behandlung"" onclick=""insertHeading('Durchgeführte Behandlung / Therapie:')"">+ Therapie / Behandlung</button>
        <button class=""chip-btn"" data-heading=""Empfehlung / Weiteres Vorgehen:"" data-orig-label=""+ Procedere"" onclick=""insertHeading('Empfehlung / Weiteres Vorgehen:')"">+ Procedere</button>
        <button class=""chip-btn"" onclick=""insertBulletOnTablet()"">• Aufzählung</button>
      </div>

      <div class=""sheet-wrap"">
        <textarea id=""sheet"" placeholder=""Leeres Blatt – hier tippen, diktieren oder mit dem Stift schreiben…"" oninput=""onSheetInput()"" onkeydown=""onSheetKeyDown(event)""></textarea>
      </div>

      <div class=""pane-footer"">
        <div style=""font-size:12px;color:var(--muted);"" id=""footerStatus"">Bereit · Keine Speicherung auf dem Tablet</div>
        <div style=""display:flex;gap:8px;"">
          <button class=""btn-action"" onclick=""convertSheet('note')"">🗒️ In Notiz umwandeln</button>
          <button class=""btn-primary"" onclick=""convertSheet('doku')"">📖 In neue Dokumentation umwandeln</button>
        </div>
      </div>
    </div>
  </div>
</div>

<script>
const TOKEN = ""{token}"";
let activeTab = 'spickzettel';
let layoutMode = 'split';
let localSheetVersion = 0;
let localDataVersion = 0;
let stateData = null;
let pushTimer = null;
let isTypingLocally = false;
let hasPendingLocalChanges = false;
let isPolling = false;
let pollTimeoutId = null;
let sessionTerminated = false;
let consecutiveNetworkErrors = 0;
let _snippets = [];

function esc(s) {{
  if (!s) return '';
  return String(s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;');
}}

function normText(s) {{
  return String(s || '')
    .replace(/\r\n/g, '\n')
    .replace(/\r/g, '\n')
    .split('\n')
    .map(l => l.replace(/^\s*[\u200B│┃]+\s*/, '').trimEnd())
    .join('\n')
    .trim();
}}

function renderQuotedHtml(s) {{
  if (!s) return '';
  const lines = String(s).replace(/\r\n/g, '\n').replace(/\r/g, '\n').split('\n');
  let out = '';
  let qLines = [];
  let nLines = [];
  const flushQ = () => {{
    if (qLines.length) {{
      out += '<div class=""quote-block"">' + qLines.map(esc).join('\n') + '</div>';
      qLines = [];
    }}
  }};
  const flushN = () => {{
    if (nLines.length) {{
      const joined = nLines.join('\n').trim();
      if (joined) out += '<div style=""white-space:pre-wrap;margin:2px 0;"">' + esc(joined) + '</div>';
      nLines = [];
    }}
  }};
  lines.forEach(l => {{
    if (/^\s*[\u200B│┃]/.test(l)) {{
      flushN();
      qLines.push(l.replace(/^\s*[\u200B│┃]+\s?/, ''));
    }} else {{
      flushQ();
      nLines.push(l);
    }}
  }});
  flushQ();
  flushN();
  return out;
}}

function isSnippetInSheet(text) {{
  const sheetEl = document.getElementById('sheet');
  if (!sheetEl || !text) return false;
  const sheetNorm = normText(sheetEl.value);
  const snipNorm = normText(text);
  if (!sheetNorm || !snipNorm) return false;
  return sheetNorm.toLowerCase().includes(snipNorm.toLowerCase());
}}

function snipBtn(text, label) {{
  if (!text || !String(text).trim()) return '';
  const clean = String(text).trim();
  const idx = _snippets.push(clean) - 1;
  const lbl = label || 'Übernehmen';
  const inSheet = isSnippetInSheet(clean);
  const display = inSheet ? (lbl === 'Übernehmen' ? '✓' : '✓ ' + esc(lbl)) : (lbl === 'Übernehmen' ? '↪' : '↪ ' + esc(lbl));
  return `<button type=""button"" class=""copy-btn${{inSheet ? ' in-sheet' : ''}}"" data-snip-idx=""${{idx}}"" data-lbl=""${{esc(lbl)}}"" onclick=""appendSnippet(${{idx}}, this)"">${{display}}</button>`;
}}

function refreshAddedMarkers() {{
  document.querySelectorAll('button[data-snip-idx]').forEach(btn => {{
    const idx = parseInt(btn.getAttribute('data-snip-idx'), 10);
    const lbl = btn.getAttribute('data-lbl') || 'Übernehmen';
    const snip = _snippets[idx];
    const inSheet = isSnippetInSheet(snip);
    const row = btn.closest('.item-row');
    if (row) row.classList.toggle('in-sheet', inSheet);
    if (btn.classList.contains('copied')) return;
    btn.classList.toggle('in-sheet', inSheet);
    btn.innerHTML = inSheet ? (lbl === 'Übernehmen' ? '✓' : '✓ ' + esc(lbl)) : (lbl === 'Übernehmen' ? '↪' : '↪ ' + esc(lbl));
  }});
  document.querySelectorAll('button.chip-btn[data-heading]').forEach(chip => {{
    const h = chip.getAttribute('data-heading');
    const orig = chip.getAttribute('data-orig-label');
    const inSheet = isSnippetInSheet(h);
    chip.classList.toggle('in-sheet', inSheet);
    if (orig) {{
      chip.textContent = inSheet ? orig.replace(/^\+\s*/, '✓ ') : orig;
    }}
  }});
}}

function appendSnippet(idx, btn) {{
  const text = _snippets[idx];
  if (!text) return;
  appendToSheet(text);
  if (btn) {{
    btn.classList.add('copied');
    btn.innerHTML = '✓ Übernommen!';
    setTimeout(() => {{
      btn.classList.remove('copied');
      refreshAddedMarkers();
    }}, 900);
  }}
}}

function setLayout(mode) {{
  layoutMode = mode;
  const g = document.getElementById('mainGrid');
  g.className = 'main' + (mode === 'left' ? ' left-full' : (mode === 'right' ? ' right-full' : ''));
  document.getElementById('btnModeLeft').className = 'mode-btn' + (mode === 'left' ? ' active' : '');
  document.getElementById('btnModeSplit').className = 'mode-btn' + (mode === 'split' ? ' active' : '');
  document.getElementById('btnModeRight').className = 'mode-btn' + (mode === 'right' ? ' active' : '');
  document.getElementById('btnLeftFullToggle').textContent = mode === 'left' ? '❐ Split' : '⛶ Vollbild';
  document.getElementById('btnRightFullToggle').textContent = mode === 'right' ? '❐ Split' : '⛶ Vollbild';
}}
function toggleLeftFull() {{ setLayout(layoutMode === 'left' ? 'split' : 'left'); }}
function toggleRightFull() {{ setLayout(layoutMode === 'right' ? 'split' : 'right'); }}

function setTab(tab, btn) {{
  activeTab = tab;
  document.querySelectorAll('.tab-btn').forEach(b => b.classList.remove('active'));
  if (btn) btn.classList.add('active');
  renderLeftTab();
}}

function appendToSheet(text) {{
  if (!text) return;
  const el = document.getElementById('sheet');
  const quoted = String(text)
    .replace(/\r\n/g, '\n')
    .replace(/\r/g, '\n')
    .trim()
    .split('\n')
    .map(l => '│ ' + l.replace(/^\s*[\u200B│┃]+\s?/, '').trimEnd())
    .join('\n');
  el.value = el.value.trim() ? (el.value.trimEnd() + ""\n\n"" + quoted + ""\n"") : (quoted + ""\n"");
  if (layoutMode !== 'left') {{
    el.focus();
    el.setSelectionRange(el.value.length, el.value.length);
  }}
  el.scrollTop = el.scrollHeight;
  onSheetInput();
}}

function insertHeading(h) {{
  const el = document.getElementById('sheet');
  const block = h + ""\n• "";
  el.value = el.value.trim() ? (el.value.trimEnd() + ""\n\n"" + block) : block;
  el.focus();
  el.setSelectionRange(el.value.length, el.value.length);
  el.scrollTop = el.scrollHeight;
  onSheetInput();
}}

function insertBulletOnTablet() {{
  const el = document.getElementById('sheet');
  if (!el) return;
  const start = el.selectionStart || 0;
  const val = el.value || '';
  const lineStart = val.lastIndexOf('\n', start - 1) + 1;
  const lineEndIdx = val.indexOf('\n', start);
  const lineEnd = lineEndIdx >= 0 ? lineEndIdx : val.length;
  const line = val.substring(lineStart, lineEnd);
  if (/^(•\s?|-\s)/.test(line)) {{
    const cleaned = line.replace(/^(•\s?|-\s)/, '');
    el.value = val.substring(0, lineStart) + cleaned + val.substring(lineEnd);
    const pos = Math.max(lineStart, start - (line.length - cleaned.length));
    el.focus();
    el.setSelectionRange(pos, pos);
  }} else {{
    el.value = val.substring(0, lineStart) + '• ' + line + val.substring(lineEnd);
    el.focus();
    el.setSelectionRange(start + 2, start + 2);
  }}
  onSheetInput();
}}

function onSheetKeyDown(e) {{
  if (e.key !== 'Enter' || e.shiftKey || e.ctrlKey || e.altKey) return;
  const el = e.target;
  if (!el || el.selectionStart !== el.selectionEnd) return;
  const pos = el.selectionStart;
  const val = el.value || '';
  const lineStart = val.lastIndexOf('\n', pos - 1) + 1;
  const lineBeforeCursor = val.substring(lineStart, pos);
  const lineEndIdx = val.indexOf('\n', pos);
  const lineEnd = lineEndIdx >= 0 ? lineEndIdx : val.length;
  const fullLine = val.substring(lineStart, lineEnd);

  if (/^(•\s?|-\s)$/.test(fullLine.trim()) && (fullLine.startsWith('•') || fullLine.startsWith('- '))) {{
    e.preventDefault();
    el.value = val.substring(0, lineStart) + val.substring(lineEnd);
    el.setSelectionRange(lineStart, lineStart);
    onSheetInput();
  }} else if (/^(•\s+|-\s+)/.test(lineBeforeCursor)) {{
    e.preventDefault();
    const insert = '\n• ';
    el.value = val.substring(0, pos) + insert + val.substring(pos);
    const nextPos = pos + insert.length;
    el.setSelectionRange(nextPos, nextPos);
    onSheetInput();
  }}
}}

function onSheetInput() {{
  isTypingLocally = true;
  hasPendingLocalChanges = true;
  refreshAddedMarkers();
  if (pushTimer) clearTimeout(pushTimer);
  pushTimer = setTimeout(pushSheetUpdate, 280);
}}

async function pushSheetUpdate() {{
  if (sessionTerminated) return false;
  try {{
    const sheetEl = document.getElementById('sheet');
    const dateEl = document.getElementById('treatDate');
    if (!sheetEl || !dateEl) return false;
    const text = sheetEl.value;
    const date = dateEl.value;
    const ctrl = new AbortController();
    const tId = setTimeout(() => ctrl.abort(), 6000);
    const res = await fetch('/api/sheet?t=' + TOKEN, {{
      method: 'POST',
      headers: {{ 'Content-Type': 'application/json' }},
      body: JSON.stringify({{ text, date }}),
      signal: ctrl.signal
    }});
    clearTimeout(tId);
    if (res.status === 403 || res.status === 410) {{
      terminateSessionScreen();
      return false;
    }}
    if (res.ok) {{
      const d = await res.json();
      localSheetVersion = d.sheetVersion;
      hasPendingLocalChanges = false;
      isTypingLocally = false;
      updateConnectionBadge(true);
      return true;
    }}
  }} catch (e) {{
    // Bei kurzem WLAN-Aussetzer bleiben die Änderungen in hasPendingLocalChanges=true
    // und werden automatisch übertragen, sobald die Verbindung wieder antwortet.
  }}
  isTypingLocally = false;
  return false;
}}

async function convertSheet(target) {{
  const sheetEl = document.getElementById('sheet');
  if (!sheetEl) return;
  const text = sheetEl.value.trim();
  if (!text) {{ alert('Das Blatt ist noch leer.'); return; }}
  await pushSheetUpdate();
  try {{
    const res = await fetch('/api/convert?t=' + TOKEN, {{
      method: 'POST',
      headers: {{ 'Content-Type': 'application/json' }},
      body: JSON.stringify({{ target }})
    }});
    if (res.ok) {{
      const d = await res.json();
      if (d.message) document.getElementById('footerStatus').textContent = d.message;
      localDataVersion = 0;
      await pollState(true);
    }}
  }} catch (e) {{
    alert('Kurze WLAN-Unterbrechung. Bitte versuche es in einem Moment erneut – dein Text auf dem Blatt ist weiterhin sicher vorhanden.');
  }}
}}

function renderLeftTab() {{
  const box = document.getElementById('leftContent');
  if (!box) return;
  if (!stateData) {{ box.innerHTML = '<div style=""color:#94a3b8;"">Lade Akte…</div>'; return; }}

  _snippets = [];

  if (activeTab === 'spickzettel') {{
    const s = stateData.spickzettel || {{}};
    let html = '';
    if (s.cave) {{
      html += `<div class=""section-card"" style=""border-color:rgba(239,68,68,0.35);background:rgba(239,68,68,0.06);"">
        <div class=""section-header-row"">
          <div class=""section-title"" style=""color:#fca5a5;"">⚠️ Wichtige Hinweise / CAVE</div>
          ${{snipBtn('CAVE / Wichtiger Hinweis: ' + s.cave)}}
        </div>
        <div>${{esc(s.cave)}}</div>
      </div>`;
    }}

    const complaintSnip = [s.mainComplaint, s.secComplaint].filter(Boolean).join(' · ');
    html += `<div class=""section-card"">
      <div class=""section-header-row"">
        <div class=""section-title"">🎯 Hauptbeschwerde &amp; Fokus</div>
        ${{snipBtn(complaintSnip)}}
      </div>
      <div style=""font-weight:600;"">${{esc(s.mainComplaint)}}</div>
      ${{s.secComplaint ? `<div style=""color:#94a3b8;font-size:12.5px;margin-top:4px;"">${{esc(s.secComplaint)}}</div>` : ''}}
    </div>`;

    if (s.todos && s.todos.length) {{
      html += `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">✅ Offene To-Dos</div></div>`;
      s.todos.forEach(t => {{
        const todoSnip = 'To-Do: ' + t.task + (t.due ? ' (' + t.due + ')' : '');
        html += `<div class=""item-row""><div><div style=""font-weight:600;font-size:13px;"">${{esc(t.task)}}</div>${{t.due ? `<div style=""color:#94a3b8;font-size:11.5px;"">${{esc(t.due)}}</div>` : ''}}</div>${{snipBtn(todoSnip)}}</div>`;
      }});
      html += `</div>`;
    }}

    const allMedsSnip = (s.meds && s.meds.length)
      ? 'Aktive Medikation:\n' + s.meds.map(m => '• ' + m.title + (m.sub ? ' (' + m.sub + ')' : '')).join('\n')
      : '';
    html += `<div class=""section-card"">
      <div class=""section-header-row"">
        <div class=""section-title"">💊 Aktive Medikation &amp; Plan</div>
        ${{s.meds && s.meds.length > 1 ? snipBtn(allMedsSnip, 'Alle übernehmen') : ''}}
      </div>`;
    if (s.meds && s.meds.length) {{
      s.meds.forEach(m => {{
        const medSnip = m.title + (m.sub ? ' (' + m.sub + ')' : '');
        html += `<div class=""item-row""><div><div style=""font-weight:600;font-size:13px;"">${{esc(m.title)}}</div><div style=""color:#94a3b8;font-size:11.5px;"">${{esc(m.sub)}}</div></div>${{snipBtn(medSnip)}}</div>`;
      }});
    }} else html += `<div style=""color:#94a3b8;font-size:12.5px;"">Keine aktiven Präparate.</div>`;
    html += `</div>`;

    if (s.labs && s.labs.length) {{
      const allLabsSnip = 'Auffällige Laborwerte:\n' + s.labs.map(l => '• ' + l.name + ': ' + l.val + (l.sub ? ' (' + l.sub + ')' : '')).join('\n');
      html += `<div class=""section-card"">
        <div class=""section-header-row"">
          <div class=""section-title"">🧪 Auffällige Laborwerte</div>
          ${{s.labs.length > 1 ? snipBtn(allLabsSnip, 'Alle übernehmen') : ''}}
        </div>`;
      s.labs.forEach(l => {{
        const labSnip = `${{l.name}}: ${{l.val}}${{l.sub ? ' (' + l.sub + ')' : ''}}`;
        html += `<div class=""item-row""><div><div style=""font-weight:700;font-size:13px;"">${{esc(l.name)}} <span style=""color:#fca5a5;margin-left:6px;"">${{esc(l.val)}}</span></div><div style=""color:#94a3b8;font-size:11.5px;"">${{esc(l.sub)}}</div></div>${{snipBtn(labSnip)}}</div>`;
      }});
      html += `</div>`;
    }}

    const canCopyLastDoku = s.lastDokuText && !s.lastDokuText.startsWith('Noch keine');
    html += `<div class=""section-card"">
      <div class=""section-header-row"">
        <div class=""section-title"">${{esc(s.lastDokuHeader)}}</div>
        ${{canCopyLastDoku ? snipBtn(s.lastDokuText) : ''}}
      </div>
      <div style=""font-size:13px;line-height:1.45;"">${{renderQuotedHtml(s.lastDokuText)}}</div>
    </div>`;
    box.innerHTML = html;
  }}
  else if (activeTab === 'anamnese') {{
    const cats = stateData.anamnese || [];
    if (!cats.length) {{ box.innerHTML = '<div style=""color:#94a3b8;"">Kein ausgefüllter Anamnesebogen vorhanden.</div>'; return; }}
    let html = '';
    cats.forEach(c => {{
      const col = c.color || '#3a5a40';
      const catLines = (c.questions || []).map(q => `• ${{q.q}}: ${{q.a}}`);
      if (c.note) catLines.push(`Notiz: ${{c.note}}`);
      const fullCatSnip = `${{c.title}}:\n${{catLines.join('\n')}}`;

      html += `<div class=""section-card"" style=""border-left:4px solid ${{esc(col)}};"">
        <div class=""section-header-row"">
          <div class=""section-title"" style=""color:${{esc(col)}};font-size:12.5px;"">${{esc(c.title)}}</div>
          ${{catLines.length > 1 ? snipBtn(fullCatSnip, 'Kategorie übernehmen') : ''}}
        </div>`;
      (c.questions || []).forEach(q => {{
        const snip = q.q + ': ' + q.a;
        html += `<div class=""item-row""><div><div style=""color:#94a3b8;font-size:11.5px;"">${{esc(q.q)}}</div><div style=""font-weight:600;font-size:13px;margin-top:2px;"">${{esc(q.a)}}</div></div>${{snipBtn(snip)}}</div>`;
      }});
      if (c.note) {{
        html += `<div class=""item-row"" style=""margin-top:6px;""><div style=""font-size:12px;color:#fcd34d;"">📝 ${{esc(c.note)}}</div>${{snipBtn(c.title + ' – Notiz: ' + c.note)}}</div>`;
      }}
      html += `</div>`;
    }});
    box.innerHTML = html;
  }}
  else if (activeTab === 'naturatrack') {{
    const nt = stateData.naturaTrack || {{}};
    let html = '';

    // Visueller Zeitstrahl
    const maxAge = Math.max(10, nt.maxAge || 40);
    const byAge = {{}};
    (nt.events || []).forEach(ev => {{
      const a = ev.ageNum || 0;
      if (!byAge[a]) byAge[a] = [];
      byAge[a].push(ev);
    }});
    html += `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">⏳ Visueller Zeitstrahl (0 – ${{maxAge}} J.)</div></div><div style=""overflow-x:auto;padding-bottom:4px;""><div style=""display:flex;align-items:flex-end;height:76px;min-width:420px;border-bottom:2px solid #475569;gap:2px;padding-bottom:3px;"">`;
    for (let a = 0; a <= maxAge; a++) {{
      const evs = byAge[a] || [];
      let pills = '';
      evs.forEach(ev => {{
        pills += `<div title=""${{esc(ev.age)}}: ${{esc(ev.text)}}"" style=""height:10px;border-radius:3px;background:${{esc(ev.color || '#5a8f69')}};margin-top:2px;width:100%;""></div>`;
      }});
      html += `<div style=""flex:1;min-width:6px;display:flex;flex-direction:column;justify-content:flex-end;"">${{pills}}</div>`;
    }}
    html += `</div></div></div>`;

    if (nt.phases && nt.phases.length) {{
      html += `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">🌈 Lebensphasen</div></div>`;
      nt.phases.forEach(p => {{
        const phaseSnip = `Lebensphase (${{p.span}}): ${{p.title}}`;
        html += `<div class=""item-row""><div><span style=""font-weight:700;color:#86efac;margin-right:8px;"">${{esc(p.span)}}</span><span>${{esc(p.title)}}</span></div>${{snipBtn(phaseSnip)}}</div>`;
      }});
      html += `</div>`;
    }}
    html += `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">📋 Chronologische Ereignisse</div></div>`;
    if (nt.events && nt.events.length) {{
      nt.events.forEach(e => {{
        const snip = `${{e.age}} (${{e.year}}): ${{e.text}}${{e.comment ? ' – ' + e.comment : ''}}`;
        html += `<div class=""item-row"" style=""border-left:3px solid ${{esc(e.color || '#5a8f69')}};""><div><div style=""font-size:11.5px;color:#86efac;font-weight:700;"">${{esc(e.age)}} · ${{esc(e.year)}} ${{e.flag ? '· ' + esc(e.flag) : ''}}</div><div style=""font-weight:600;font-size:13px;margin-top:2px;"">${{esc(e.text)}}</div>${{e.comment ? `<div style=""color:#94a3b8;font-size:12px;"">💬 ${{esc(e.comment)}}</div>` : ''}}</div>${{snipBtn(snip)}}</div>`;
      }});
    }} else html += `<div style=""color:#94a3b8;font-size:12.5px;"">Noch keine Ereignisse eingetragen.</div>`;
    html += `</div>`;
    box.innerHTML = html;
  }}
  else if (activeTab === 'doku') {{
    const dokus = stateData.dokus || [];
    if (!dokus.length) {{ box.innerHTML = '<div style=""color:#94a3b8;"">Noch keine vergangenen Dokumentationen vorhanden.</div>'; return; }}
    let html = '';
    dokus.forEach(d => {{
      html += `<div class=""section-card""><div class=""section-header-row""><span style=""font-weight:700;color:#86efac;font-size:12.5px;"">📅 ${{esc(d.date)}} (${{esc(d.rel)}})</span>${{snipBtn(d.text)}}</div><div style=""font-size:13px;line-height:1.48;"">${{renderQuotedHtml(d.text)}}</div></div>`;
    }});
    box.innerHTML = html;
  }}
  else if (activeTab === 'notes') {{
    const notes = stateData.notes || [];
    if (!notes.length) {{ box.innerHTML = '<div style=""color:#94a3b8;"">Noch keine Patienten-Notizen vorhanden.</div>'; return; }}
    let html = '';
    notes.forEach(n => {{
      html += `<div class=""section-card""><div class=""section-header-row""><span style=""font-weight:700;color:#86efac;font-size:12px;"">🗒️ ${{esc(n.date)}}</span>${{snipBtn(n.text)}}</div><div style=""font-size:13px;line-height:1.48;"">${{renderQuotedHtml(n.text)}}</div></div>`;
    }});
    box.innerHTML = html;
  }}
  else if (activeTab === 'begleiter') {{
    const b = stateData.begleiter || {{}};
    let html = `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">${{esc(b.title)}}</div></div><div style=""font-size:12.5px;color:#94a3b8;"">${{esc(b.kpi)}}</div></div>`;
    if (b.trends && b.trends.length) {{
      const allTrendsSnip = 'Symptom- & Wohlbefinden-Verlauf:\n' + b.trends.map(t => `• Symptom-Verlauf ${{t.cat}}: ${{t.score}} (${{t.trail}})`).join('\n');
      html += `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">📈 Symptom-Verlauf</div>${{b.trends.length > 1 ? snipBtn(allTrendsSnip, 'Alle übernehmen') : ''}}</div>`;
      b.trends.forEach(t => {{
        const trendSnip = `Symptom-Verlauf ${{t.cat}}: ${{t.score}} (${{t.trail}})`;
        html += `<div class=""item-row""><div><div style=""font-weight:700;font-size:13px;"">${{esc(t.cat)}} <span style=""color:#86efac;margin-left:6px;"">${{esc(t.score)}}</span></div><div style=""font-size:11.5px;color:#94a3b8;"">${{esc(t.trail)}}</div></div>${{snipBtn(trendSnip)}}</div>`;
      }});
      html += `</div>`;
    }}
    if (b.diary && b.diary.length) {{
      html += `<div class=""section-card""><div class=""section-header-row""><div class=""section-title"">💬 Tagebuch &amp; Fragen</div></div>`;
      b.diary.forEach(d => {{
        const diarySnip = `${{d.header}}: ${{d.body}}`;
        html += `<div class=""item-row""><div><div style=""font-weight:700;font-size:12px;color:#86efac;"">${{esc(d.header)}}</div><div style=""white-space:pre-wrap;font-size:13px;margin-top:3px;"">${{esc(d.body)}}</div></div>${{snipBtn(diarySnip)}}</div>`;
      }});
      html += `</div>`;
    }}
    box.innerHTML = html;
  }}
  refreshAddedMarkers();
}}

function updateConnectionBadge(connected) {{
  const badge = document.getElementById('syncBadge');
  const txt = document.getElementById('syncText');
  if (!badge || !txt) return;
  if (connected) {{
    badge.classList.remove('warn');
    txt.textContent = 'Live-Sync aktiv (WLAN)';
  }} else {{
    badge.classList.add('warn');
    txt.textContent = 'WLAN kurz unterbrochen – Verbinde automatisch neu… (Text bleibt erhalten)';
  }}
}}

function terminateSessionScreen() {{
  if (sessionTerminated) return;
  sessionTerminated = true;
  if (pollTimeoutId) clearTimeout(pollTimeoutId);
  if (pushTimer) clearTimeout(pushTimer);
  stateData = null;
  _snippets = [];
  document.body.innerHTML = '<div style=""display:flex;height:100vh;align-items:center;justify-content:center;flex-direction:column;padding:24px;text-align:center;""><h2>🔒 Sitzung beendet</h2><p style=""color:#94a3b8;max-width:420px;"">Das Behandlungsfenster am Praxis-PC wurde geschlossen oder die Spiegelung beendet. Alle temporären Sitzungsdaten wurden DSGVO-konform aus dem Arbeitsspeicher dieses Tablets entfernt.</p></div>';
}}

function manualEndSession() {{
  if (confirm('Möchtest du die Spiegelungs-Ansicht auf diesem Tablet jetzt schließen?')) {{
    terminateSessionScreen();
  }}
}}

async function pollState(forceRender) {{
  if (sessionTerminated || isPolling) return;
  isPolling = true;
  try {{
    // Falls während eines kurzen WLAN-Aussetzers auf dem Tablet getippt wurde, zuerst den Tablet-Text sichern!
    if (hasPendingLocalChanges && !isTypingLocally) {{
      await pushSheetUpdate();
    }}

    const dvParam = forceRender ? 0 : localDataVersion;
    const ctrl = new AbortController();
    const tId = setTimeout(() => ctrl.abort(), 7000);
    const res = await fetch('/api/state?t=' + TOKEN + '&dv=' + dvParam, {{
      cache: 'no-store',
      signal: ctrl.signal
    }});
    clearTimeout(tId);

    // Nur bei aktivem Beenden am PC (410 Gone) oder ungültigem Schlüssel (403 Forbidden) die Sitzung schließen!
    if (res.status === 403 || res.status === 410) {{
      terminateSessionScreen();
      return;
    }}
    if (!res.ok) throw new Error('status_' + res.status);

    const data = await res.json();
    consecutiveNetworkErrors = 0;
    updateConnectionBadge(true);

    if (!data.deltaOnly) {{
      stateData = data;
      if (data.themeAccentPrimary) document.documentElement.style.setProperty('--accent', data.themeAccentPrimary);
      if (data.themeAccent) document.documentElement.style.setProperty('--accent-light', data.themeAccent);

      const patNameEl = document.getElementById('patName');
      const patSubEl = document.getElementById('patSub');
      if (patNameEl && data.patient) patNameEl.textContent = data.patient.name;
      if (patSubEl && data.patient) patSubEl.textContent = [data.patient.kn, data.patient.insurance, data.patient.birthInfo].filter(Boolean).join(' · ');
      if (data.patient && data.patient.cave) {{
        const c = document.getElementById('patCave');
        if (c) {{
          c.style.display = 'inline-block';
          c.textContent = '⚠️ CAVE: ' + data.patient.cave;
        }}
      }}
    }}

    if (!isTypingLocally && !hasPendingLocalChanges && data.sheetVersion !== localSheetVersion) {{
      localSheetVersion = data.sheetVersion;
      const sheetEl = document.getElementById('sheet');
      const dateEl = document.getElementById('treatDate');
      if (sheetEl) sheetEl.value = data.sheetText || '';
      if (dateEl && data.treatmentDate) dateEl.value = data.treatmentDate;
      refreshAddedMarkers();
    }}

    if (!data.deltaOnly && (forceRender || data.dataVersion !== localDataVersion)) {{
      localDataVersion = data.dataVersion;
      renderLeftTab();
    }}

    if (data.lastSaveFeedback) {{
      const footerEl = document.getElementById('footerStatus');
      if (footerEl) footerEl.textContent = data.lastSaveFeedback;
    }}
  }} catch (e) {{
    // WLAN-Schwankung, kurzes Paket-Delay oder Tablet-Standby:
    // NIEMALS die Behandlung abbrechen oder Text löschen!
    consecutiveNetworkErrors++;
    if (consecutiveNetworkErrors >= 3) {{
      updateConnectionBadge(false);
    }}
  }} finally {{
    isPolling = false;
    scheduleNextPoll();
  }}
}}

function scheduleNextPoll() {{
  if (sessionTerminated) return;
  if (pollTimeoutId) clearTimeout(pollTimeoutId);
  const delay = consecutiveNetworkErrors > 0 ? 1500 : 1000;
  pollTimeoutId = setTimeout(() => pollState(false), delay);
}}

function syncViewportHeight() {{
  const app = document.getElementById('appRoot');
  if (!app) return;
  const h = (window.visualViewport && window.visualViewport.height) ? window.visualViewport.height : window.innerHeight;
  if (h && h > 200) {{
    app.style.height = Math.floor(h) + 'px';
  }}
}}
window.addEventListener('resize', syncViewportHeight);
window.addEventListener('orientationchange', () => setTimeout(syncViewportHeight, 150));
if (window.visualViewport) {{
  window.visualViewport.addEventListener('resize', syncViewportHeight);
}}
syncViewportHeight();

document.addEventListener('visibilitychange', () => {{
  if (!document.hidden && !sessionTerminated) {{
    syncViewportHeight();
    consecutiveNetworkErrors = 0;
    pollState(false);
  }}
}});
window.addEventListener('online', () => {{
  if (!sessionTerminated) {{
    consecutiveNetworkErrors = 0;
    pollState(false);
  }}
}});

pollState(true);
</script>
</body>
</html>";
        }
    }
}
