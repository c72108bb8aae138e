'use strict';
const { test } = require('node:test');
const assert = require('node:assert/strict');
const { EventEmitter } = require('node:events');
const WebSocket = require('ws');
const { startConnector } = require('../server.js');

// A TikTok LIVE connection as server.js uses it, driven by the test.
class FakeLive extends EventEmitter {
  constructor(username, connectResult) {
    super();
    this.username = username;
    this.roomId = '';
    this.connectResult = connectResult;
    this.disconnected = false;
  }
  async connect() {
    if (this.connectResult instanceof Error) throw this.connectResult;
    this.roomId = '7001';
    return { roomId: '7001', roomInfo: { data: { owner: { id_str: '111' } } } };
  }
  async disconnect() { this.disconnected = true; }
  async fetchRoomId() { this.roomId = '7001'; return this.roomId; }
  async fetchAvailableGifts() {
    return [{ id: 5655, name: 'Rose', diamond_count: 1,
      image: { uri: 'webcast-va/eba3a9bb85c33e017f3648eaf88d7189', url_list: ['https://example.invalid/rose.png'] } }];
  }
}

async function start(connectResult) {
  const made = [];
  const connector = startConnector({
    port: 0, token: 'secret', log: () => {},
    createConnection: (username) => { const c = new FakeLive(username, connectResult); made.push(c); return c; },
  });
  const port = await connector.listening;
  return { connector, made, url: `ws://127.0.0.1:${port}` };
}

// A client whose messages are read in order with next().
async function client(url, hello) {
  const ws = new WebSocket(url);
  const queue = [];
  const waiting = [];
  ws.on('message', (raw) => {
    const msg = JSON.parse(raw.toString());
    waiting.length ? waiting.shift()(msg) : queue.push(msg);
  });
  ws.closed = new Promise((resolve) => ws.on('close', (code) => resolve(code)));
  await new Promise((resolve, reject) => { ws.on('open', resolve); ws.on('error', reject); });
  if (hello) ws.send(JSON.stringify(hello));
  ws.next = () => (queue.length ? Promise.resolve(queue.shift()) : new Promise((resolve) => waiting.push(resolve)));
  ws.request = (msg) => ws.send(JSON.stringify(msg));
  return ws;
}

test('joins a LIVE and forwards its events as the messages the program reads', async (t) => {
  const { connector, made, url } = await start();
  t.after(connector.close);
  const ws = await client(url, { type: 'hello', token: 'secret' });
  assert.equal((await ws.next()).type, 'ready');

  ws.request({ type: 'connect', username: '@streamer' });
  assert.deepEqual(await ws.next(), { type: 'status', status: 'connecting', message: "Joining @streamer's LIVE..." });
  assert.deepEqual(await ws.next(),
    { type: 'status', status: 'connected', message: "Connected to @streamer's LIVE.", roomId: '7001' });
  const live = made[0];
  assert.equal(live.username, 'streamer');

  const user = { id: '42', displayId: 'fan', nickname: 'Fan', fansClub: { data: { level: 3, badge: {} } } };
  const common = { msgId: '900', createTime: '1700000000000' };
  live.emit('chat', { common, user, content: 'hi', userIdentity: { isModeratorOfAnchor: true } });
  assert.deepEqual(await ws.next(), {
    type: 'chat', userId: '42', username: 'fan', nickname: 'Fan', message: 'hi', timestamp: '2023-11-14T22:13:20.000Z',
    kind: 'chat', isMod: true, isSubscriber: false, isGifter: false, memberLevel: 3, memberBadgesPresent: true,
    visibleToSender: false,
  });

  const rose = { id: '5655', name: 'Rose', type: 1, diamondCount: 1,
    image: { uri: 'webcast-va/EBA3A9BB85C33E017F3648EAF88D7189', urlList: ['https://example.invalid/rose.png'] } };
  live.emit('gift', { common, user, gift: rose, giftId: '5655', repeatCount: 2, repeatEnd: 0 }); // streak running: not sent
  live.emit('gift', { common, user, gift: rose, giftId: '5655', repeatCount: 5, repeatEnd: 1, toUser: { id: '222', nickname: 'Guest' } });
  assert.deepEqual(await ws.next(), {
    type: 'gift', eventId: '900', username: 'fan', nickname: 'Fan', userId: '42', giftId: 5655, giftName: 'Rose',
    count: 5, diamondValue: 1, imageUrl: 'https://example.invalid/rose.png', imageHash: 'eba3a9bb85c33e017f3648eaf88d7189',
    timestamp: '2023-11-14T22:13:20.000Z', receiverUserId: '222', receiverName: 'Guest', hostUserId: '111', isForHost: false,
  });

  live.emit('roomUser', { total: '37', totalUser: '900' });
  assert.deepEqual(await ws.next(), { type: 'viewer', count: 37 });
  live.emit('like', { count: 15, total: '1200' });
  assert.deepEqual(await ws.next(), { type: 'like', likeCount: 15, totalLikeCount: 1200 });

  live.emit('linkMicBattle', {
    battleId: 'b1', battleSettings: { status: 1, startTimeMs: '1700000000000', duration: 300 },
    anchorsInfo: [{ key: '111', value: { user: { userId: '111', displayId: 'streamer', nickName: 'Me' } } },
      { key: '333', value: { user: { userId: '333', displayId: 'rival', nickName: 'Rival' } } }],
  });
  assert.deepEqual(await ws.next(), {
    type: 'battle', battleId: 'b1', status: 'started', startedAt: '2023-11-14T22:13:20.000Z', durationSeconds: 300,
    anchors: [{ userId: '111', username: 'streamer', nickname: 'Me' }, { userId: '333', username: 'rival', nickname: 'Rival' }],
    results: [],
  });
  live.emit('linkMicArmies', { battleId: 'b1', armies: {
    111: { hostscore: '50', userArmies: [{ userIdStr: '42', nickname: 'Fan', score: '50' }] }, 333: { hostscore: '20', userArmies: [] } } });
  assert.deepEqual(await ws.next(), { type: 'battle_score', battleId: 'b1', scores: [
    { userId: '111', score: 50, topGifters: [{ userId: '42', nickname: 'Fan', score: 50 }] },
    { userId: '333', score: 20, topGifters: [] }] });

  live.emit('linkMicBattleTask', { battleId: 'b1', taskMessageType: 0,
    start: { config: { rewardConfig: { rewardMultiple: 2, duration: '30' } } } });
  assert.deepEqual(await ws.next(), { type: 'battle_task', battleId: 'b1', phase: 'start' });
  live.emit('linkMicBattleTask', { battleId: 'b1', taskMessageType: 2,
    taskSettle: { result: 0, rewardStartTimestamp: '1700000100000' } });
  assert.deepEqual(await ws.next(), { type: 'battle_task', battleId: 'b1', phase: 'settle', result: 'succeeded',
    bonusMultiplier: 2, bonusEndsAt: '2023-11-14T22:15:30.000Z' });

  live.emit('linkMicBattle', { battleId: 'b1', action: 5, battleSettings: { status: 2 }, anchorsInfo: [],
    battleResult: { 111: { userId: '111', result: 0, score: '50' }, 333: { userId: '333', result: 1, score: '20' } } });
  const ended = await ws.next();
  assert.equal(ended.status, 'ended');
  assert.deepEqual(ended.results, [{ userId: '111', result: 'won', score: 50 }, { userId: '333', result: 'lost', score: 20 }]);

  live.emit('error', { info: 'Websocket message decoding failed', exception: new Error('bad frame') });
  assert.deepEqual(await ws.next(), { type: 'warning', message: 'Websocket message decoding failed: bad frame' });

  ws.request({ type: 'get_gift_catalog', username: 'streamer' });
  assert.deepEqual(await ws.next(), { type: 'gift_catalog', status: 'ok', items: [{
    giftId: 5655, giftName: 'Rose', diamondCost: 1, imageUrl: 'https://example.invalid/rose.png',
    imageHash: 'eba3a9bb85c33e017f3648eaf88d7189' }] });
  assert.equal(made.length, 1, 'the catalog of the joined LIVE comes through its own connection');

  live.emit('streamEnd', { action: 3 });
  assert.deepEqual(await ws.next(), { type: 'status', status: 'not_live', message: "@streamer's LIVE has ended." });
  ws.close();
});

test('leaving a LIVE disconnects it and stops its events', async (t) => {
  const { connector, made, url } = await start();
  t.after(connector.close);
  const ws = await client(url, { type: 'hello', token: 'secret' });
  await ws.next();
  ws.request({ type: 'connect', username: 'streamer' });
  await ws.next();
  await ws.next();
  ws.request({ type: 'disconnect' });
  assert.deepEqual(await ws.next(), { type: 'status', status: 'disconnected', message: "Left @streamer's LIVE." });
  assert.ok(made[0].disconnected);
  made[0].emit('like', { count: 1, total: '1' });
  ws.request({ type: 'nonsense' });
  assert.deepEqual(await ws.next(), { type: 'warning', message: 'Unknown request: nonsense' });
  ws.close();
});

test('a LIVE that cannot be joined reports the status the program knows', async (t) => {
  class UserOfflineError extends Error {}
  class SignatureMissingTokensError extends Error {}
  for (const [err, expected] of [[new UserOfflineError("The requested user isn't online :("), 'not_live'],
    [new SignatureMissingTokensError('sign key needed'), 'auth_required'], [new Error('socket hang up'), 'error']]) {
    const { connector, url } = await start(err);
    t.after(connector.close);
    const ws = await client(url, { type: 'hello', token: 'secret' });
    await ws.next();
    ws.request({ type: 'connect', username: 'streamer' });
    assert.equal((await ws.next()).status, 'connecting');
    assert.deepEqual(await ws.next(), { type: 'status', status: expected, message: err.message });
    ws.close();
  }
});

test('a client without the token is refused', async (t) => {
  const { connector, made, url } = await start();
  t.after(connector.close);
  const wrong = await client(url, { type: 'hello', token: 'guess' });
  assert.equal(await wrong.closed, 1008);
  const noHello = await client(url, { type: 'connect', username: 'streamer' });
  assert.equal(await noHello.closed, 1008);
  assert.equal(made.length, 0);
});
