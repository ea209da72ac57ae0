// Adds one "Requests" button to jellyfin-web's header, once the header exists; it opens the request page.
(function () {
    'use strict';
    function addButton() {
        var header = document.querySelector('.headerRight');
        if (!header || document.querySelector('.requestsNavButton')) {
            return;
        }

        var button = document.createElement('button');
        button.type = 'button';
        button.className = 'headerButton requestsNavButton';
        button.textContent = 'Requests';
        button.onclick = function () { window.location.href = '/Requests/Page'; };
        header.insertBefore(button, header.firstChild);
    }

    new MutationObserver(addButton).observe(document.documentElement, { childList: true, subtree: true });
    addButton();
})();
