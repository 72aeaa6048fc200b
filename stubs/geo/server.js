// Stand-in for two servers the program reaches and that can't be had here, not part of the program:
// ipwho.is (GET /{ip}, the online lookup) and geo-updates.example (the manifest and the gzipped
// offline database), both over HTTPS on 127.0.0.1:443, answered from the table in places.json.
// Started by ./start, which also builds the database and sets up the certificate and /etc/hosts.
// GEO_LIMIT=N: 429 once N lookups are used up. GEO_UPDATES=0: the update server is down (404).
'use strict';
const crypto = require('crypto'), fs = require('fs'), https = require('https'), net = require('net'), path = require('path');

const run = process.argv[2];
const limit = process.env.GEO_LIMIT ? Number(process.env.GEO_LIMIT) : Infinity;
const updates = process.env.GEO_UPDATES !== '0';
const places = JSON.parse(fs.readFileSync(path.join(__dirname, 'places.json'), 'utf8')).places.map(place => {
  const [address, prefix] = place.network.split('/');
  const family = net.isIPv6(address) ? 'ipv6' : 'ipv4';
  const range = new net.BlockList();
  range.addSubnet(address, Number(prefix), family);
  return { ...place, family, range };
});
const database = fs.readFileSync(path.join(run, 'dbip-city-lite.mmdb.gz'));
const sha256 = crypto.createHash('sha256').update(database).digest('hex');
let lookups = 0;

function send(res, status, body, type = 'application/json') {
  const data = typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': type, 'Content-Length': Buffer.byteLength(data) });
  res.end(data);
}

function lookup(ip) {
  if (!net.isIP(ip)) return { ip, success: false, message: 'Invalid IP address' };
  const family = net.isIPv6(ip) ? 'ipv6' : 'ipv4';
  const place = places.find(p => p.family === family && p.range.check(ip, family));
  if (!place) return { ip, success: false, message: 'Address not found' };
  const { country, region, city, latitude, longitude } = place;
  return { ip, success: true, country, region, city, latitude, longitude };
}

const server = https.createServer({ key: fs.readFileSync(path.join(run, 'server.key')), cert: fs.readFileSync(path.join(run, 'server.crt')) }, (req, res) => {
  const host = (req.headers.host || '').split(':')[0];
  const url = new URL(req.url, 'https://' + host);
  console.log(`${host} ${url.pathname}`);
  if (host === 'geo-updates.example') {
    if (!updates) return send(res, 404, 'not found', 'text/plain');
    if (url.pathname === '/updates/geoip/version.json')
      return send(res, 200, { version: sha256.slice(0, 12), sha256, url: 'https://geo-updates.example/updates/geoip/dbip-city-lite.mmdb.gz' });
    if (url.pathname === '/updates/geoip/dbip-city-lite.mmdb.gz') return send(res, 200, database, 'application/gzip');
    return send(res, 404, 'not found', 'text/plain');
  }
  if (host === 'ipwho.is') {
    if (lookups >= limit) return send(res, 429, { success: false, message: 'Too many requests' });
    lookups++;
    return send(res, 200, lookup(decodeURIComponent(url.pathname.slice(1))));
  }
  send(res, 404, 'not found', 'text/plain');
});
server.listen(443, '127.0.0.1');
