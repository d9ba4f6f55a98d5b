// JellyDoot in Jellyfin's web client: the recommend button and the comments on an item's details
// page, and the community list that a side menu button opens. index.html's tag and the item details
// chunk's loader both load this file, so it starts only once.
(function () {
    'use strict';
    if (window.JellyDootStarted) return;
    window.JellyDootStarted = true;

    const enc = encodeURIComponent;
    const community = { label: 'Community Picks', sort: 'popular', page: 1, pageSize: 24 };

    /** Calls the plugin API as the signed-in user; a failed call rejects with the API's error. */
    async function api(method, path, body) {
        const headers = { Authorization: 'MediaBrowser Token="' + window.ApiClient.accessToken() + '"' };
        if (body) headers['Content-Type'] = 'application/json';
        const res = await fetch('/JellyDoot/' + path, { method, headers, body: body && JSON.stringify(body) });
        const data = await res.json().catch(() => ({}));
        if (!res.ok) throw new Error(data.Error || 'Request failed (' + res.status + ')');
        return data;
    }

    function el(tag, className, text) {
        const e = document.createElement(tag);
        if (className) e.className = className;
        if (text !== undefined) e.textContent = text;
        return e;
    }

    function button(text, onClick, className) {
        const b = el('button', className || 'jd-link', text);
        b.type = 'button';
        b.addEventListener('click', onClick);
        return b;
    }

    function toast(text) {
        let t = document.getElementById('jd-toast');
        if (!t) {
            t = el('div');
            t.id = 'jd-toast';
            document.body.appendChild(t);
        }
        t.textContent = text;
        t.classList.add('jd-show');
        clearTimeout(t.timer);
        t.timer = setTimeout(() => t.classList.remove('jd-show'), 4000);
    }

    function currentItemId() {
        const m = /^#\/details\?(.*)$/.exec(location.hash);
        return m && new URLSearchParams(m[1]).get('id');
    }

    // ── Recommend button ─────────────────────────────────────────────────────

    async function showButton(page, itemId) {
        const btn = page.querySelector('#jd-thumb-btn');
        if (!btn) return;
        let count = btn.querySelector('.jd-count');
        if (!count) {
            count = el('span', 'jd-count');
            (btn.querySelector('.detailButton-content') || btn).appendChild(count);
        }
        const render = (voted, n) => {
            btn.classList.toggle('jd-voted', voted);
            btn.title = voted ? 'Take back your recommendation' : 'Recommend';
            count.textContent = n;
        };
        const [total, mine] = await Promise.all([
            api('GET', 'recommendations/' + enc(itemId) + '/count'),
            api('GET', 'recommendations/' + enc(itemId) + '/hasVoted/' + enc(window.ApiClient.getCurrentUserId()))
        ]);
        render(mine.voted, total.count);
        btn.onclick = () => api('POST', 'recommend', { ItemId: itemId })
            .then(r => render(r.Status === 'recommended', r.RecommendationCount), e => toast(e.message));
        btn.classList.remove('hide');
    }

    // ── Comments ─────────────────────────────────────────────────────────────

    async function showComments(section, itemId) {
        const [comments, admin] = await Promise.all([
            api('GET', 'comments/' + enc(itemId)),
            api('GET', 'admin/check').then(r => r.isAdmin, () => false)
        ]);
        const me = window.ApiClient.getCurrentUserId();
        const reload = p => p.then(() => showComments(section, itemId), e => toast(e.message));

        const list = el('div', 'jd-comment-list');
        if (!comments.length) list.appendChild(el('p', 'jd-empty', 'No comments yet.'));
        comments.forEach(c => {
            const head = el('div', 'jd-comment-head');
            head.append(el('strong', '', c.Username), el('span', 'jd-date', new Date(c.Timestamp * 1000).toLocaleString()));
            if (c.UserId === me || admin) {
                head.append(
                    button('Edit', () => {
                        const text = prompt('Edit comment', c.Text);
                        if (text !== null) reload(api('PUT', 'comments/' + c.Id, { Comment: text }));
                    }),
                    button('Delete', () => {
                        if (confirm('Delete this comment?')) reload(api('DELETE', 'comments/' + c.Id));
                    }));
            }
            const row = el('div', 'jd-comment');
            row.append(head, el('p', 'jd-comment-text', c.Text));
            list.appendChild(row);
        });

        const box = el('textarea', 'jd-comment-box');
        box.rows = 3;
        box.placeholder = 'Add a comment';
        const add = button('Add comment', () => reload(api('POST', 'comments', { ItemId: itemId, Comment: box.value })),
            'raised button-submit jd-add');
        section.replaceChildren(el('h2', 'sectionTitle', 'Comments'), list, box, add);
        section.style.display = '';
    }

    // ── Community list ───────────────────────────────────────────────────────

    async function showCommunity() {
        let panel = document.getElementById('jd-community');
        if (!panel) {
            panel = el('div');
            panel.id = 'jd-community';
            document.body.appendChild(panel);
        }
        const data = await api('GET', 'community?sort=' + community.sort + '&page=' + community.page + '&pageSize=' + community.pageSize);
        const pages = Math.max(1, Math.ceil(data.total / data.pageSize));
        const close = () => panel.classList.add('hide');
        const go = page => { community.page = page; showCommunity().catch(e => toast(e.message)); };

        const sort = el('select', 'jd-sort');
        [['popular', 'Most recommended'], ['az', 'A to Z'], ['user', 'By recommender']].forEach(([value, text]) => {
            const o = el('option', '', text);
            o.value = value;
            sort.appendChild(o);
        });
        sort.value = community.sort;
        sort.onchange = () => { community.sort = sort.value; go(1); };
        const head = el('div', 'jd-community-head');
        head.append(el('h2', '', community.label), sort, button('Close', close));

        const list = el('ol', 'jd-community-list');
        list.start = (community.page - 1) * community.pageSize + 1;
        if (!data.items.length) list.appendChild(el('p', 'jd-empty', 'Nothing recommended yet.'));
        data.items.forEach(i => {
            const a = el('a', '', i.itemId);
            a.href = '#/details?id=' + enc(i.itemId);
            a.onclick = close;
            const li = el('li');
            li.append(a, el('span', 'jd-count', String(i.count)), el('span', 'jd-recommenders', i.recommenders.join(', ')));
            list.appendChild(li);
        });

        const prev = button('Previous', () => go(community.page - 1));
        prev.disabled = community.page <= 1;
        const next = button('Next', () => go(community.page + 1));
        next.disabled = community.page >= pages;
        const pager = el('div', 'jd-pager');
        pager.append(prev, el('span', '', 'Page ' + community.page + ' of ' + pages), next);

        panel.replaceChildren(head, list, pager);
        panel.classList.remove('hide');
    }

    function addMenuButton() {
        const menu = document.querySelector('.mainDrawer-scrollContainer');
        if (!menu || menu.querySelector('#jd-community-btn')) return;
        const icon = el('span', 'navMenuOptionIcon jd-icon');
        const text = el('span', 'navMenuOptionText', community.label);
        const b = button('', () => showCommunity().catch(e => toast(e.message)), 'navMenuOption');
        b.id = 'jd-community-btn';
        b.append(icon, text);
        menu.appendChild(b);
        api('GET', 'client-config').then(c => {
            community.label = text.textContent = c.label;
            icon.textContent = c.icon;
        }, () => { });
    }

    document.addEventListener('viewshow', e => {
        addMenuButton();
        const itemId = currentItemId();
        if (!itemId) return;
        const page = e.target instanceof Element ? e.target : document;
        showButton(page, itemId).catch(err => toast(err.message));
        const section = page.querySelector('#jd-comments-section');
        if (section) showComments(section, itemId).catch(err => toast(err.message));
    });
    addMenuButton();
})();
