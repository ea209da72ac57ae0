// The request page: search TMDB, request a title or a custom one, and list and manage requests.
(function () {
    'use strict';
    var status = {};
    var token = null;
    try {
        token = JSON.parse(localStorage.getItem('jellyfin_credentials')).Servers
            .map(function (server) { return server.AccessToken; }).filter(Boolean)[0];
    } catch (e) { /* not signed in */ }

    function $(id) { return document.getElementById(id); }

    function api(method, path, body) {
        var headers = { 'Content-Type': 'application/json' };
        if (token) {
            headers.Authorization = 'MediaBrowser Token="' + token + '"';
        }

        return fetch(path, { method: method, headers: headers, body: body && JSON.stringify(body) }).then(function (response) {
            return response.text().then(function (text) {
                var data = null;
                try { data = JSON.parse(text); } catch (e) { /* no JSON body */ }
                if (!response.ok) {
                    throw new Error((data && (data.message || data.title)) || response.status + ' ' + response.statusText);
                }

                return data;
            });
        });
    }

    function show(text, isError) {
        $('notice').textContent = text;
        $('notice').className = isError ? 'error' : '';
    }

    function fail(error) { show(error.message, true); }

    function el(tag, text, className) {
        var element = document.createElement(tag);
        element.textContent = text || '';
        element.className = className || '';
        return element;
    }

    function button(parent, text, onclick) {
        var element = el('button', text);
        element.type = 'button';
        element.onclick = onclick;
        parent.appendChild(element);
    }

    function checkbox(parent, text, value) {
        var label = el('label');
        var input = el('input');
        input.type = 'checkbox';
        input.value = value;
        label.append(input, ' ' + text);
        parent.appendChild(label);
        return input;
    }

    function heading(item) {
        return item.Title + (item.Year ? ' (' + item.Year + ')' : '') + ' - ' + item.MediaType;
    }

    function submit(body) {
        api('POST', '/Requests', body).then(function (request) {
            show('Requested ' + request.Title + '.');
            loadList();
        }, fail);
    }

    function chooseSeasons(row, item, seasons) {
        var box = el('div');
        var all = checkbox(box, 'All seasons');
        var checks = seasons.map(function (number) { return checkbox(box, 'Season ' + number, number); });
        button(box, 'Send request', function () {
            submit({
                TmdbId: item.TmdbId,
                MediaType: 'tv',
                AllSeasons: all.checked,
                Seasons: checks.filter(function (check) { return check.checked; }).map(function (check) { return +check.value; })
            });
        });
        row.appendChild(box);
    }

    function showResult(item) {
        var row = el('div', '', 'item');
        row.append(el('strong', heading(item)), el('p', item.Overview));
        button(row, 'Request', function () {
            if (item.MediaType !== 'tv' || !status.allowSeasonSelection) {
                submit({ TmdbId: item.TmdbId, MediaType: item.MediaType });
            } else if (!row.querySelector('label')) {
                api('GET', '/Requests/Media/tv/' + item.TmdbId).then(function (detail) { chooseSeasons(row, item, detail.Seasons); }, fail);
            }
        });
        $('results').appendChild(row);
    }

    function showRequest(request) {
        var row = el('div', '', 'item');
        var seasons = request.MediaType !== 'tv' ? '' : request.AllSeasons ? ', all seasons' : ', seasons ' + request.Seasons.join(', ');
        row.append(
            el('span', request.Status, 'status'),
            el('strong', heading(request) + seasons),
            el('div', 'Requested by ' + request.RequestedByUserName + (request.Notes ? ': ' + request.Notes : '')));
        if (request.AdminNote) {
            row.appendChild(el('div', 'Admin note: ' + request.AdminNote));
        }

        if (status.isAdmin) {
            var note = el('input');
            note.placeholder = 'Note';
            row.appendChild(note);
            ['approve', 'reject', 'fulfill'].forEach(function (action) {
                button(row, action, function () {
                    api('POST', '/Requests/' + request.Id + '/' + action, { AdminNote: note.value }).then(loadList, fail);
                });
            });
        }

        if (status.isAdmin || request.Status === 'Pending') {
            button(row, status.isAdmin ? 'Delete' : 'Cancel', function () {
                api('DELETE', '/Requests/' + request.Id).then(loadList, fail);
            });
        }

        $('list').appendChild(row);
    }

    function loadList() {
        api('GET', '/Requests').then(function (requests) {
            $('list').textContent = requests.length ? '' : 'No requests yet.';
            requests.forEach(showRequest);
        }, fail);
    }

    $('search').onsubmit = function (e) {
        e.preventDefault();
        var form = this.elements;
        api('GET', '/Requests/Search?query=' + encodeURIComponent(form.query.value) + '&type=' + form.type.value).then(function (items) {
            $('results').textContent = items.length ? '' : 'Nothing found.';
            items.forEach(showResult);
        }, fail);
    };

    $('custom').onsubmit = function (e) {
        e.preventDefault();
        var form = this.elements;
        submit({ IsCustom: true, MediaType: form.MediaType.value, Title: form.Title.value, Year: +form.Year.value || null, Notes: form.Notes.value });
    };

    api('GET', '/Requests/Status').then(function (result) {
        status = result;
        if (!status.isAuthenticated) {
            show('Sign in to Jellyfin to make requests.');
            return;
        }

        if (!status.requestSubmissionEnabled) {
            show('Request submission is disabled.');
        } else {
            $('forms').hidden = false;
            $('search').hidden = !status.isConfigured;
            if (!status.isConfigured) {
                show('TMDB is not set up; custom requests are still possible.');
            }
        }

        loadList();
    }, fail);
})();
