(() => {
  // Clicks the OTOMOTO or OLX "show VIN" control once; true only when one was clicked.
  const controls = [...document.querySelectorAll('button, [role="button"]')].filter(c => !c.disabled && c.getClientRects().length);
  const text = c => (c.innerText || c.textContent || '').replace(/\s+/g, ' ').trim();
  const control = controls.find(c => c.closest('[data-testid="advert-vin"]') && /wyświetl|pokaż|zobacz|show/i.test(text(c)))
    || controls.find(c => /^(wyświetl|pokaż|zobacz|show)( numer)? vin$/i.test(text(c)));
  if (!control) return false;
  control.click();
  return true;
})()
