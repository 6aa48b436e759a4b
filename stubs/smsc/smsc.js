// Stand-in for the SMSC (short message service centre) that the package's providers point at.
// It serves SMPP through the npm package smpp on 127.0.0.1 and prints one line per bind,
// message and receipt.
// Usage: node smsc.js --port 2775 --system-id ID --password PASSWORD [--read]
//   --port 0 takes a free port; the first line printed names the port taken.
//   --read: recipients read their messages, so a READ receipt follows each DELIVRD one.
'use strict';
const smpp = require('smpp');
smpp.encodings.default = 'LATIN1'; // data_coding 0 as the sender library writes it: ASCII bytes, not GSM 03.38

const args = process.argv.slice(2);
function option(name) {
	const i = args.indexOf(name);
	return i >= 0 ? args[i + 1] : undefined;
}
const port = Number(option('--port') || 2775);
const systemId = option('--system-id') || 'smsc';
const password = option('--password') || 'secret';
const recipientsRead = args.includes('--read');
let lastId = 0;

function receipt(session, submit, id, stat) {
	const text = `id:${id} sub:001 dlvrd:001 stat:${stat} err:000`;
	session.deliver_sm({
		source_addr: submit.destination_addr,
		destination_addr: submit.source_addr,
		esm_class: smpp.ESM_CLASS.MC_DELIVERY_RECEIPT,
		short_message: text,
		receipted_message_id: id
	});
	console.log(`receipt ${text}`);
}

const server = smpp.createServer(function (session) {
	session.on('error', function (err) {
		console.log(`session error ${err.message}`);
	});
	session.on('bind_transceiver', function (pdu) {
		const ok = pdu.system_id === systemId && pdu.password === password;
		console.log(`bind ${pdu.system_id} ${ok ? 'accepted' : 'refused'}`);
		session.send(pdu.response(ok ? {} : { command_status: smpp.ESME_RBINDFAIL }));
		if (!ok) {
			session.close();
		}
	});
	session.on('enquire_link', function (pdu) {
		session.send(pdu.response());
	});
	session.on('unbind', function (pdu) {
		console.log('unbind');
		session.send(pdu.response());
		session.close();
	});
	session.on('submit_sm', function (pdu) {
		const body = pdu.message_payload || pdu.short_message;
		const text = typeof body === 'string' ? body : body.message.toString();
		if (!/^\d{10,15}$/.test(pdu.destination_addr)) {
			console.log(`message to ${pdu.destination_addr} rejected: invalid destination`);
			session.send(pdu.response({ command_status: smpp.ESME_RINVDSTADR }));
			return;
		}
		const id = String(++lastId);
		console.log(`message ${id} from ${pdu.source_addr} to ${pdu.destination_addr}: ${text}`);
		session.send(pdu.response({ message_id: id }), function () {
			receipt(session, pdu, id, 'DELIVRD');
			if (recipientsRead) {
				receipt(session, pdu, id, 'READ');
			}
		});
	});
});

server.listen(port, '127.0.0.1', function () {
	console.log(`listening on 127.0.0.1:${server.address().port}`);
});
