// Stand-in for Jellyfin's web client, which can't be had here. Its user comes from the page's address
// (?userId=...&token=...). ApiClient and Dashboard have the members that the plugin's pages use, and
// the router shows #/details?id=... (firing 'viewshow') and #/configurationpage?name=... (firing
// 'pageshow').
(function () {
    var params = new URLSearchParams(location.search);
    var userId = params.get('userId'), token = params.get('token');
    var view = document.getElementById('view');

    function request(method, url, body) {
        return fetch(url, {
            method: method,
            headers: { Authorization: 'MediaBrowser Token="' + token + '"', 'Content-Type': 'application/json' },
            body: body && JSON.stringify(body)
        }).then(function (res) {
            if (!res.ok) throw new Error(method + ' ' + url + ': ' + res.status);
            return res;
        });
    }

    window.ApiClient = {
        accessToken: function () { return token; },
        getCurrentUserId: function () { return userId; },
        getPluginConfiguration: function (id) {
            return request('GET', '/Plugins/' + id + '/Configuration').then(function (res) { return res.json(); });
        },
        updatePluginConfiguration: function (id, config) {
            return request('POST', '/Plugins/' + id + '/Configuration', config);
        }
    };

    window.Dashboard = {
        processPluginConfigurationUpdateResult: function () {
            document.getElementById('status').textContent = 'Settings saved.';
        }
    };

    function show() {
        var hash = location.hash, query = new URLSearchParams(hash.split('?')[1] || '');
        document.getElementById('status').textContent = '';
        if (hash.indexOf('#/details?') === 0) {
            view.innerHTML = window.itemDetailsTemplate;
            view.querySelector('.itemName').textContent = 'Item ' + query.get('id');
            view.firstChild.dispatchEvent(new CustomEvent('viewshow', { bubbles: true }));
        } else if (hash.indexOf('#/configurationpage?') === 0) {
            fetch('/web/ConfigurationPage?name=' + encodeURIComponent(query.get('name')))
                .then(function (res) { return res.text(); })
                .then(function (html) {
                    var page = new DOMParser().parseFromString(html, 'text/html').querySelector('[data-role="page"]');
                    view.replaceChildren(page);
                    // Parsed scripts don't run, so each is put in again as a new element.
                    page.querySelectorAll('script').forEach(function (old) {
                        var script = document.createElement('script');
                        script.textContent = old.textContent;
                        old.replaceWith(script);
                    });
                    page.dispatchEvent(new CustomEvent('pageshow', { bubbles: true }));
                });
        } else {
            view.innerHTML = '<p>Open an item at #/details?id=...</p>';
            view.firstChild.dispatchEvent(new CustomEvent('viewshow', { bubbles: true }));
        }
    }

    window.addEventListener('hashchange', show);
    window.addEventListener('load', show);
})();
