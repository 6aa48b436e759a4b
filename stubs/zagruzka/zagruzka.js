// Stand-in for Zagruzka's Viber message service, for the package's tests and example host.
// A plain HTTP server on 127.0.0.1 with one account; it prints each accepted message.
// Usage: node zagruzka.js --port 9080 --login LOGIN --password PASSWORD
//   --port 0 takes a free port; the first line printed names the port taken.
'use strict';
const http = require('http');

const args = process.argv.slice(2);
function option(name) {
	const i = args.indexOf(name);
	return i >= 0 ? args[i + 1] : undefined;
}
const port = Number(option('--port') || 9080);
const login = option('--login') || 'viber';
const password = option('--password') || 'secret';
let lastId = 0;

const server = http.createServer(function (request, response) {
	const url = new URL(request.url, 'http://127.0.0.1');
	const query = url.searchParams;
	let status = 200;
	let answer;
	if (request.method !== 'GET' || url.pathname !== '/' + login) {
		status = 404;
		answer = 'Unknown account';
	} else if (query.get('serviceId') !== login || query.get('pass') !== password) {
		status = 401;
		answer = 'Wrong serviceId or pass';
	} else if (!query.get('clientId') || !query.get('message')) {
		status = 400;
		answer = 'clientId and message are required';
	} else {
		answer = String(++lastId);
		const button = query.get('buttonText') ? `${query.get('buttonText')} -> ${query.get('buttonLink')}` : '';
		console.log(`message ${answer} to ${query.get('clientId')}: ${query.get('message')}` +
			` ptag=${query.get('ptag')} partnerMsgId=${query.get('partnerMsgId')}` +
			` button=${button} image=${query.get('imageUrl') || ''}`);
	}
	if (status !== 200) {
		console.log(`refused: ${answer}`);
	}
	response.writeHead(status, { 'Content-Type': 'text/plain' });
	response.end(answer);
});

server.listen(port, '127.0.0.1', function () {
	console.log(`listening on 127.0.0.1:${server.address().port}`);
});
