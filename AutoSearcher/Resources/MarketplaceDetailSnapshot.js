(function (localDetail, expand) {
  // Runs before every snapshot; null hands other pages to the generic fallback.
  if (!localDetail && !location.pathname.startsWith('/marketplace/item/')) return null;
  const clean = s => (s || '').replace(/[\u00A0\u202F\s]+/g, ' ').trim();
  const esc = s => s.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
  const norm = s => s.toLowerCase().replace(/ł/g, 'l').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/[^a-z0-9]+/g, ' ').trim();
  const heading = r => [...r.querySelectorAll('h1')].find(h => h.getClientRects().length && getComputedStyle(h).visibility !== 'hidden' && clean(h.innerText));
  const root = [...document.querySelectorAll('[role="main"]'), document.body].find(r => r && heading(r)) || document.body;
  if (expand) root.querySelectorAll('button, [role="button"]').forEach(b => {
    if (!b.closest('a[href]') && /^(see more|zobacz więcej|wyświetl więcej|pokaż więcej)$/i.test(clean(b.innerText))) b.click();
  });
  const html = [];
  // The ended notice is emitted alone, its whole text being the phrase ListingMaintenance compares.
  const ended = (document.body.innerText || '').split('\n').map(clean).find(l => ['ogloszenie nie jest juz dostepne', 'to ogloszenie nie jest juz dostepne',
    'this listing is no longer available', 'ogloszenie zostalo zakonczone', 'ogloszenie jest nieaktualne', 'przedmiot zostal sprzedany', 'this item has been sold'].includes(norm(l)));
  if (ended) html.push('<div data-fenlaren-ended="1">' + esc(ended) + '</div>');
  const h1 = heading(root);
  if (h1) {
    const title = clean(h1.innerText);
    let lines = (root.innerText || '').split('\n').map(clean).filter(Boolean);
    lines = lines.slice(lines.indexOf(title) + 1);
    // Other sellers' cards below the offer are left out.
    const end = lines.findIndex(l => /^(today's picks|dzisiejsze propozycje|similar listings|podobne oferty|related listings|sponsored|sponsorowane)$/i.test(l));
    if (end >= 0) lines = lines.slice(0, end);
    // The parser reads the price only from the line right after the title.
    const price = lines.slice(0, 3).findIndex(l => /(PLN|EUR|USD|zł|€|\$)\s*\d|\d\s*(PLN|EUR|USD|zł|€|\$)/i.test(l));
    if (price > 0) lines.unshift(lines.splice(price, 1)[0]);
    const label = lines.findIndex(l => /^(numer )?vin\b/i.test(l));
    const vin = label < 0 ? '' : (lines[label].replace(/^(numer )?vin\s*[:：.–-]?\s*/i, '') || lines[label + 1] || '').toUpperCase();
    if (/^[A-HJ-NPR-Z0-9]{17}$/.test(vin)) html.push('<div data-fenlaren-vin="1">' + vin + '</div>');
    html.push('<div data-fenlaren-marketplace-detail="1"><h1>' + esc(title) + '</h1><pre>' + esc([title, ...lines].join('\n')) + '</pre></div>');
  }
  return { url: location.href, title: document.title, html: html.join('\n'), text: '' };
})
