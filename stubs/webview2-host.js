// Stand-in for the Edge WebView2 runtime, started by stubs/WebView2: shows the page in Debian's
// Chromium, trading lines of base64 words on stdin and stdout.
const { chromium } = require('playwright-core');
const fs = require('fs'), path = require('path'), readline = require('readline');
const [userData, browser] = process.argv.slice(2);
const send = (...words) => process.stdout.write(words.map(w => Buffer.from(w).toString('base64')).join(' ') + '\n');
const folders = {};

(async () => {
  const context = await chromium.launchPersistentContext(userData, { executablePath: browser });
  // Mapped hosts are answered from their folders; the context's route reaches web workers too.
  await context.route(url => url.hostname in folders, route => {
    const url = new URL(route.request().url()), file = path.join(folders[url.hostname], decodeURIComponent(url.pathname));
    return route.fulfill(fs.existsSync(file) ? { path: file } : { status: 404 });
  });
  await context.exposeBinding('webview2Post', (source, data) => send(typeof data, String(data)));
  await context.addInitScript(() => {
    chrome.webview = new EventTarget();
    chrome.webview.postMessage = data => webview2Post(data);
  });
  const page = context.pages()[0];
  readline.createInterface({ input: process.stdin }).on('line', line => {
    const [word, arg, folder] = line.split(' ').map(w => Buffer.from(w, 'base64').toString());
    if (word == 'map') folders[arg.toLowerCase()] = folder;
    if (word == 'navigate') page.goto(arg).then(r => send('navigated', r.ok() ? 'ok' : 'failed'), () => send('navigated', 'failed'));
    if (word == 'post') page.evaluate(data => chrome.webview.dispatchEvent(new MessageEvent('message', { data })), arg);
  }).on('close', () => context.close().finally(() => process.exit()));
  send('ready');
})().catch(e => { console.error(e.message); process.exit(1); });
