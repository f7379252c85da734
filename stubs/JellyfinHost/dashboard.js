// Part of the stand-in for the Jellyfin server: the dashboard's globals, as far as the plugin page
// calls them, and the pageshow event the dashboard sends a page once it is in place.
window.ApiClient = new window['jellyfin-apiclient'].ApiClient(location.origin, 'JellyfinHost', '1.0', 'JellyfinHost', 'jellyfin-host');
window.Dashboard = {
    showLoadingMsg: function () {
        document.body.style.cursor = 'progress';
    },
    hideLoadingMsg: function () {
        document.body.style.cursor = '';
    },
    processPluginConfigurationUpdateResult: function () {
        Dashboard.hideLoadingMsg();
        document.body.setAttribute('data-saved', new Date().toISOString());
    }
};
document.addEventListener('DOMContentLoaded', function () {
    document.querySelector('[data-role="page"]').dispatchEvent(new Event('pageshow'));
});
