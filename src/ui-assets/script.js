// Management console: login, logout and settings save. The session cookie holds the same base64
// text that a Basic Authorization header carries.
var LORLEZO = LORLEZO || {};

LORLEZO.partsdb_addon_connector = {
    SESSION_COOKIE: 'partsdba',

    loginUser: function (event) {
        event.preventDefault();
        var form = $('#login_form');
        var credentials = btoa(form.find('input[name=user_name]').val() + ':' + form.find('input[name=password]').val());

        $.ajax({ url: 'auth', headers: { 'Authorization': 'Basic ' + credentials }, dataType: 'json', cache: false })
            .done(function (response) {
                if (response.resultStatus == 1) {
                    document.cookie = LORLEZO.partsdb_addon_connector.SESSION_COOKIE + '=' + credentials + '; path=/';
                    window.location = 'settings';
                } else {
                    $('#login_message').text(response.message);
                }
            })
            .fail(function () {
                $('#login_message').text('Unable to reach the connector.');
            });
    },

    logoutUser: function () {
        document.cookie = LORLEZO.partsdb_addon_connector.SESSION_COOKIE + '=; expires=Thu, 01 Jan 1970 00:00:00 GMT; path=/';
        window.location = 'login';
    },

    saveSettings: function (event) {
        event.preventDefault();
        $.post('settings', $('#settings_form').serialize(), null, 'json')
            .done(function (response) {
                $('#save_message').text(response.message);
            })
            .fail(function () {
                $('#save_message').text('Unable to reach the connector.');
            });
    }
};
