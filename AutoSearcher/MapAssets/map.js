(() => {
  const $ = id => document.getElementById(id);
  const host = window.chrome.webview;
  const post = message => host.postMessage(message);
  const status = text => { $('status').textContent = text; };
  const map = L.map('map').setView([52, 19.4], 6);
  map.attributionControl.setPrefix('Leaflet');
  L.tileLayer('https://tile.openstreetmap.org/{z}/{x}/{y}.png', { maxZoom: 19, attribution: '&copy; <a href="https://www.openstreetmap.org/copyright" target="_blank">OpenStreetMap</a>' }).addTo(map);
  const layer = L.layerGroup().addTo(map);
  let data = null, shown = [], listed = [], markers = [], selected = [], picking = null;

  const located = car => car.location.located;
  const point = car => L.latLng(car.location.latitude, car.location.longitude);
  const inView = car => located(car) && map.getBounds().contains(point(car));

  function filtered() {
    const mode = $('mode').value, profile = $('profile').value;
    return data.cars.filter(c => (!profile || c.profileIds.includes(profile))
      && (mode === 'selected' ? data.selected.includes(c.id) : mode === 'favorites' ? c.favorite : mode === 'trip' ? selected.includes(c.id) : true));
  }

  function render() {
    shown = filtered();
    const missing = shown.filter(c => !located(c)).length;
    $('missing').textContent = missing;
    if (!missing) $('unknown').checked = false;
    const groups = new Map();
    for (const car of shown.filter(located)) {
      const key = car.location.latitude + ',' + car.location.longitude;
      groups.set(key, [...(groups.get(key) || []), car]);
    }
    layer.clearLayers();
    markers = [...groups.values()].map(cars => {
      const tip = document.createElement('div');
      for (const car of cars) tip.appendChild(document.createElement('div')).textContent = [car.title, car.price].join(' · ');
      const color = cars.some(c => selected.includes(c.id)) ? '#c0392b' : '#1f5fa8';
      return L.circleMarker(point(cars[0]), { radius: 6 + Math.min(cars.length, 6), color, fillOpacity: 0.6 }).bindTooltip(tip).addTo(layer);
    });
    renderList();
  }

  function renderList() {
    listed = $('unknown').checked ? shown.filter(c => !located(c)) : $('viewport').checked ? shown.filter(inView) : shown;
    $('list').replaceChildren(...listed.map(card));
  }

  function card(car) {
    const div = document.createElement('div');
    div.className = 'card';
    const label = div.appendChild(document.createElement('label'));
    const check = label.appendChild(document.createElement('input'));
    check.type = 'checkbox';
    check.dataset.carCheck = car.id;
    check.checked = selected.includes(car.id);
    check.onchange = () => { selected = selected.filter(id => id !== car.id); if (check.checked) selected.push(car.id); render(); };
    label.appendChild(document.createElement('strong')).textContent = ' ' + (car.title || '');
    div.appendChild(document.createElement('div')).textContent = [car.price, car.city, car.source].join(' · ');
    div.appendChild(document.createElement('small')).textContent = car.location.description;
    const buttons = div.appendChild(document.createElement('div'));
    buttons.className = 'card-buttons';
    const button = (text, click) => { const b = buttons.appendChild(document.createElement('button')); b.type = 'button'; b.textContent = text; b.onclick = click; };
    button('Wskaż na mapie', () => { picking = car.id; $('map').classList.add('picking'); status('Kliknij na mapie miejsce auta: ' + (car.title || '')); });
    button('Ogłoszenie', () => post({ type: 'open', id: car.id }));
    return div;
  }

  function fill(select, options) {
    select.replaceChildren(...options.map(([value, text]) => { const o = document.createElement('option'); o.value = value; o.textContent = text; return o; }));
  }

  function load(m) {
    const first = !data, table = first || m.useTableContext, profile = $('profile').value;
    data = m;
    fill($('profile'), [['', 'Wszystkie profile'], ...m.profiles.map(p => [p.id, p.name])]);
    $('profile').value = table ? m.profileId : profile;
    if ($('profile').selectedIndex < 0) $('profile').value = '';
    if (table) $('mode').value = m.initialMode;
    if (first) fill($('origin'), [['', 'Bez miejsca startu'], ...m.cities.map(c => [c.id, c.id])]);
    if (table) $('origin').value = m.origin;
    $('refresh').hidden = !m.canRefresh;
    document.body.classList.toggle('embedded', m.mobile);
    selected = selected.filter(id => m.cars.some(c => c.id === id));
    render();
    if (!first) return;
    const points = shown.filter(located).map(point);
    if (points.length) map.fitBounds(L.latLngBounds(points), { padding: [30, 30], maxZoom: 12, animate: false });
    post({ type: 'loaded' });
  }

  host.addEventListener('message', e => {
    const m = e.data;
    if (m.type === 'data' || m.type === 'refresh') load(m);
    else if (m.type === 'location') { data.cars = data.cars.map(c => c.id === m.id ? { ...c, location: m.location } : c); status(''); render(); }
    else if (m.type === 'error') status(m.message);
  });
  map.on('click', e => {
    if (!picking) return;
    const p = e.latlng.wrap();
    post({ type: 'location', id: picking, latitude: p.lat, longitude: p.lng });
    picking = null;
    $('map').classList.remove('picking');
  });
  map.on('moveend', () => { if ($('viewport').checked) renderList(); });
  $('mode').onchange = () => { if ($('mode').value === 'trip') $('profile').value = ''; render(); };
  $('profile').onchange = render;
  $('viewport').onchange = renderList;
  $('unknown').onchange = renderList;
  $('plan').onclick = () => post({ type: 'plan', ids: selected, originLabel: $('origin').value });
  $('select-region').onclick = () => { selected = shown.filter(inView).map(c => c.id); render(); };
  $('clear-selection').onclick = () => { selected = []; render(); };
  $('refresh').onclick = () => post({ type: 'refresh' });
  window.fenlarenMap = { map, state: () => ({ count: shown.length, missing: shown.filter(c => !located(c)).length, markers: markers.length, list: listed.map(c => c.id), selected: [...selected] }) };
  post({ type: 'ready' });
})();
