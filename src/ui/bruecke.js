// Seite und Programm über chrome.webview: frage (mit Antwort), sende, auf (Ereignis)
var nr = 0, offen = {}, hoerer = {};
chrome.webview.addEventListener('message', function (m) {
  var x = JSON.parse(m.data);
  if (x.e == 'antwort' && offen[x.d.r]) { offen[x.d.r](x.d.d); delete offen[x.d.r]; }
  (hoerer[x.e] || []).forEach(function (f) { f(x.d); });
});
function frage(m, p) { return new Promise(function (r) { offen[++nr] = r; chrome.webview.postMessage(JSON.stringify({ m: m, p: p || {}, r: nr })); }); }
function sende(m, p) { chrome.webview.postMessage(JSON.stringify({ m: m, p: p || {} })); }
function auf(e, f) { (hoerer[e] = hoerer[e] || []).push(f); }
function $(id) { return document.getElementById(id); }
document.documentElement.dataset.design = new URLSearchParams(location.search).get('design') || 'lanvedor';
auf('design', function (d) { document.documentElement.dataset.design = d; });
