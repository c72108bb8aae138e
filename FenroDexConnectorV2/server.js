'use strict';
// FenroDex's connector: a WebSocket server on 127.0.0.1 that joins a TikTok LIVE for the program
// and forwards its events. The messages both ways are listed in the README ("Connector messages").
const { WebSocketServer } = require('ws');

async function createTikTokConnection(username, options) {
  const { TikTokLiveConnection } = await import('tiktok-live-connector');
  return new TikTokLiveConnection(username, options);
}

const str = (v) => (v === undefined || v === null ? '' : String(v));
const num = (v) => (Number.isFinite(Number(v)) ? Number(v) : 0);
// TikTok gives seconds or milliseconds since the epoch, as numbers or strings.
const isoTime = (v) => new Date(num(v) === 0 ? Date.now() : num(v) < 1e12 ? num(v) * 1000 : num(v)).toISOString();
// The 32-hex id in a gift image's uri or url: the same for a gift across rooms and languages.
const imageHash = (img) => {
  const m = /[0-9a-f]{32}/i.exec(str(img?.uri) || str((img?.urlList ?? img?.url_list)?.[0]));
  return m ? m[0].toLowerCase() : '';
};
const person = (u) => ({
  userId: str(u?.id ?? u?.userId),
  username: str(u?.displayId ?? u?.uniqueId),
  nickname: str(u?.nickname ?? u?.nickName),
});
const BATTLE_RESULTS = { 0: 'won', 1: 'lost', 2: 'draw' };
const TASK_RESULTS = { 0: 'succeeded', 1: 'failed', 2: 'both_succeeded' };
const TASK_PHASES = { 0: 'start', 1: 'update', 2: 'settle', 3: 'reward' };

// TikTok event name -> (data, room) => the message for the program, or null to send nothing.
// room: { hostUserId, bonus: Map battleId -> { multiplier, durationSeconds } }.
const eventMappers = {
  chat: (d) => {
    const who = d.userIdentity ?? {};
    const club = d.user?.fansClub?.data;
    return {
      type: 'chat', ...person(d.user), message: str(d.content), timestamp: isoTime(d.common?.createTime),
      kind: 'chat', isMod: !!who.isModeratorOfAnchor, isSubscriber: !!who.isSubscriberOfAnchor,
      isGifter: !!who.isGiftGiverOfAnchor, memberLevel: num(club?.level), memberBadgesPresent: !!club?.badge,
      visibleToSender: !!d.visibleToSender,
    };
  },
  gift: (d, room) => {
    const g = d.gift ?? {};
    if (g.type === 1 && !d.repeatEnd) return null; // a streak still running: sent once, when it ends
    const { username, nickname, userId } = person(d.user);
    const receiverUserId = str(d.toUser?.id);
    return {
      type: 'gift', eventId: str(d.common?.msgId), username, nickname, userId,
      giftId: num(d.giftId || g.id), giftName: str(g.name), count: Math.max(1, num(d.repeatCount)),
      diamondValue: num(g.diamondCount), imageUrl: str(g.image?.urlList?.[0]), imageHash: imageHash(g.image),
      timestamp: isoTime(d.common?.createTime), receiverUserId, receiverName: str(d.toUser?.nickname || d.toMemberNickname),
      hostUserId: room.hostUserId,
      isForHost: !receiverUserId || receiverUserId === '0' || !room.hostUserId || receiverUserId === room.hostUserId,
    };
  },
  roomUser: (d) => ({ type: 'viewer', count: num(d.total) }),
  like: (d) => ({ type: 'like', likeCount: num(d.count), totalLikeCount: num(d.total) }),
  linkMicBattle: (d) => {
    const s = d.battleSettings ?? {};
    const status = d.action === 5 || s.status === 2 || s.status === 3 ? 'ended' : s.status === 1 ? 'started' : null;
    if (!status) return null;
    return {
      type: 'battle', battleId: str(d.battleId || s.battleId), status,
      startedAt: isoTime(s.startTimeMs), durationSeconds: num(s.duration),
      anchors: (d.anchorsInfo ?? []).map((a) => person({ ...a.value?.user, id: a.value?.user?.userId ?? a.key })),
      results: Object.entries(d.battleResult ?? {}).map(([userId, r]) => ({
        userId: str(r?.userId || userId), result: BATTLE_RESULTS[r?.result] ?? 'draw', score: num(r?.score),
      })),
    };
  },
  linkMicArmies: (d) => ({
    type: 'battle_score', battleId: str(d.battleId),
    scores: Object.entries(d.armies ?? {}).map(([anchorId, a]) => ({
      userId: str(a?.anchorIdStr || anchorId), score: num(a?.hostscore),
      topGifters: (a?.userArmies ?? []).map((u) => ({ userId: str(u.userIdStr || u.userId), nickname: str(u.nickname), score: num(u.score) })),
    })),
  }),
  linkMicBattleTask: (d, room) => {
    const phase = TASK_PHASES[d.taskMessageType];
    if (!phase) return null;
    const battleId = str(d.battleId);
    const msg = { type: 'battle_task', battleId, phase };
    if (phase === 'start') {
      const reward = d.start?.config?.rewardConfig ?? {};
      room.bonus.set(battleId, { multiplier: num(reward.rewardMultiple), durationSeconds: num(reward.duration) });
    } else if (phase === 'update') {
      msg.progress = num(d.taskUpdate?.progress);
    } else if (phase === 'settle') {
      msg.result = TASK_RESULTS[d.taskSettle?.result] ?? 'failed';
      const bonus = room.bonus.get(battleId) ?? { multiplier: 0, durationSeconds: 0 };
      const won = msg.result !== 'failed' && bonus.multiplier > 1;
      const startMs = Date.parse(isoTime(d.taskSettle?.rewardStartTimestamp || d.taskSettle?.rewardStartTime));
      msg.bonusMultiplier = won ? bonus.multiplier : 1;
      msg.bonusEndsAt = new Date(won ? startMs + bonus.durationSeconds * 1000 : Date.now()).toISOString();
    }
    return msg;
  },
};

// What a failed join means for the program: HandleStatus's statuses.
function failureStatus(err) {
  const name = err?.constructor?.name ?? '';
  if (name === 'UserOfflineError' || /offline|isn't online|not live/i.test(str(err?.message))) return 'not_live';
  if (['SignatureMissingTokensError', 'AuthenticatedWebSocketConnectionError', 'PremiumFeatureError'].includes(name)) return 'auth_required';
  return 'error';
}

/**
 * Starts the connector. createConnection(username, options) gives a TikTok LIVE connection
 * (an event emitter with connect, disconnect, fetchRoomId and fetchAvailableGifts).
 * Returns { server, listening, close }; listening resolves to the bound port.
 */
function startConnector({ port = 17071, token = '', createConnection = createTikTokConnection, log = console.log } = {}) {
  const server = new WebSocketServer({ host: '127.0.0.1', port });
  const clients = new Set();
  let live = null; // { username, connection, room }
  let signApiKey = '';

  const send = (ws, msg) => ws.readyState === ws.OPEN && ws.send(JSON.stringify(msg));
  const broadcast = (msg) => clients.forEach((ws) => send(ws, msg));
  const status = (value, message, extra = {}) => broadcast({ type: 'status', status: value, message, ...extra });
  const options = () => ({ processInitialData: false, ...(signApiKey ? { signApiKey } : {}) });

  async function leave() {
    const current = live;
    live = null;
    if (!current) return;
    current.connection.removeAllListeners();
    await current.connection.disconnect().catch(() => {});
  }

  async function join(username) {
    await leave();
    const connection = await createConnection(username, options());
    const room = { hostUserId: '', bonus: new Map(), joined: false };
    const entry = { username, connection, room };
    live = entry;
    const isCurrent = () => live === entry;
    for (const [event, map] of Object.entries(eventMappers)) {
      connection.on(event, (data) => {
        const msg = isCurrent() && map(data ?? {}, room);
        if (msg) broadcast(msg);
      });
    }
    connection.on('streamEnd', () => {
      if (!isCurrent()) return;
      live = null;
      connection.removeAllListeners();
      status('not_live', `@${username}'s LIVE has ended.`);
    });
    connection.on('disconnected', (e) => {
      if (!isCurrent()) return;
      live = null;
      status('disconnected', `TikTok closed the connection${e?.reason ? ': ' + e.reason : '.'}`);
    });
    // After the join, TikTok's errors are informational: the connection stays up.
    connection.on('error', (e) => isCurrent() && room.joined && broadcast({
      type: 'warning', message: [e?.info, e?.exception?.message ?? e?.message].filter(Boolean).join(': ') || str(e),
    }));

    status('connecting', `Joining @${username}'s LIVE...`);
    try {
      const state = await connection.connect();
      if (!isCurrent()) return;
      room.joined = true;
      const owner = state?.roomInfo?.data?.owner;
      room.hostUserId = str(owner?.id_str ?? owner?.id ?? state?.roomInfo?.data?.owner_user_id);
      status('connected', `Connected to @${username}'s LIVE.`, { roomId: str(state?.roomId ?? connection.roomId) });
    } catch (err) {
      if (!isCurrent()) return;
      live = null;
      connection.removeAllListeners();
      status(failureStatus(err), str(err?.message) || 'Could not join the LIVE.');
    }
  }

  async function giftCatalog(username) {
    try {
      const connection = live && (!username || live.username === username) ? live.connection
        : await createConnection(username, options());
      if (!connection.roomId) await connection.fetchRoomId();
      const gifts = await connection.fetchAvailableGifts();
      const items = (Array.isArray(gifts) ? gifts : []).map((g) => ({
        giftId: num(g.id), giftName: str(g.name), diamondCost: num(g.diamond_count ?? g.diamondCount),
        imageUrl: str((g.image?.url_list ?? g.image?.urlList)?.[0]), imageHash: imageHash(g.image),
      }));
      broadcast({ type: 'gift_catalog', status: 'ok', items });
    } catch (err) {
      broadcast({ type: 'gift_catalog', status: 'error', message: 'Gift catalog fetch failed: ' + str(err?.message) });
    }
  }

  const requests = {
    connect: (m) => {
      const username = str(m.username).trim().replace(/^@/, '');
      return username ? join(username) : status('error', 'No username to join.');
    },
    disconnect: async () => {
      const was = live?.username;
      await leave();
      status('disconnected', was ? `Left @${was}'s LIVE.` : 'Not connected.');
    },
    get_gift_catalog: (m) => giftCatalog(str(m.username).trim().replace(/^@/, '')),
    set_signing_key: (m) => { signApiKey = str(m.apiKey).trim(); },
  };

  server.on('connection', (ws) => {
    let admitted = !token;
    const admit = () => { admitted = true; clients.add(ws); send(ws, { type: 'ready', message: 'Connector online.' }); };
    if (admitted) admit();
    ws.on('close', () => clients.delete(ws));
    ws.on('message', (raw) => {
      let msg;
      try { msg = JSON.parse(raw.toString()); } catch { msg = null; }
      if (!admitted) {
        if (msg?.type === 'hello' && msg.token === token) return admit();
        return ws.close(1008, 'hello with the token expected');
      }
      if (msg?.type === 'hello') return;
      const handle = requests[msg?.type];
      if (!handle) return send(ws, { type: 'warning', message: `Unknown request: ${str(msg?.type)}` });
      Promise.resolve(handle(msg)).catch((err) => log('[connector] ' + msg.type + ' failed: ' + str(err?.message)));
    });
  });

  const listening = new Promise((resolve, reject) => {
    server.once('listening', () => resolve(server.address().port));
    server.once('error', reject);
  });
  const close = async () => {
    await leave();
    server.clients.forEach((ws) => ws.terminate());
    await new Promise((resolve) => server.close(resolve));
  };
  return { server, listening, close };
}

module.exports = { startConnector, eventMappers };

if (require.main === module) {
  const { listening } = startConnector({
    port: Number(process.env.FENRODEX_PORT) || 17071,
    token: process.env.FENRODEX_TOKEN || '',
  });
  listening.then((port) => console.log(`[connector] listening on ws://127.0.0.1:${port}`), (err) => {
    console.error('[connector] cannot listen: ' + err.message);
    process.exit(1);
  });
}
