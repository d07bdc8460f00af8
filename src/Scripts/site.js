// The console's one site script: every post sends the antiforgery token in a header, a script
// request refused for an ended session opens the login page, and the login page's form.
var site = {
    root: function () { return $('body').data('root'); },
    token: function () { return $('input[name=__RequestVerificationToken]').last().val(); },
    post: function (url, data) {
        return $.ajax({ url: url, type: 'POST', data: data, traditional: true, headers: { '__RequestVerificationToken': site.token() } });
    }
};

$(document).ajaxError(function (event, xhr) {
    if (xhr.status === 401) {
        window.location.href = site.root() + 'Login';
    }
});

// The session's countdown starts again whenever the server says that this user's session was used.
site.countdown = function () {
    var minutes = $('body').data('session-timeout');
    clearTimeout(site.timer);
    site.timer = setTimeout(function () { window.location.href = site.root() + 'Login'; }, minutes * 60000);
    $('#sessionCountdown').text('Session ends at ' + new Date(Date.now() + minutes * 60000).toLocaleTimeString());
};

$(function () {
    if ($.connection) {
        $.connection.signalRHub.client.updateSession = site.countdown;
        $.connection.hub.start();
        site.countdown();
    }

    var message = function (text) { $('#loginMessage').text(text); };
    var dashboard = $('#loginButton').data('dashboard');

    $('#loginButton').on('click', function () {
        var username = $('#username').val(), password = $('#password').val();
        if (!username || !password) {
            message('Enter the user name and the password.');
            return;
        }
        site.post($(this).data('url'), { username: username, password: password }).done(function (answer) {
            if (answer.isValidCredentials) {
                window.location.href = dashboard;
            } else if (answer.validPasswordChange) {
                $.get($('#changePasswordForm').data('token-url'), function (token) {
                    $('body').append($('<div hidden>').html(token));
                    $('#loginForm').prop('hidden', true);
                    $('#changePasswordForm').prop('hidden', false);
                    message('Your password must be changed before you continue.');
                });
            } else if (answer.IsServerNotPresent) {
                message('No display-management server is connected.');
            } else {
                message('Wrong user name or password.');
            }
        }).fail(function () { message('The sign-in failed.'); });
    });

    $('#changePasswordButton').on('click', function () {
        var newPassword = $('#newPassword').val();
        if (newPassword !== $('#confirmPassword').val()) {
            message($("#changePasswordForm").data("mismatch"));
            return;
        }
        site.post($('#changePasswordForm').data('url'), {
            userName: $('#username').val(), password: $('#password').val(), type: 1, newPassword: newPassword
        }).done(function (answer) {
            if (answer.Item1) {
                window.location.href = dashboard;
            } else {
                message(site.saveUserMessage(answer));
            }
        });
    });
});

// The Settings panel, opened from the navigation of every page.
$(function () {
    var root = site.root(), panel = $('#settingsPanel');
    var say = function (text) { $('#settingsMessage').text(text); };
    var saveUser = function (data) {
        return site.post(root + 'Dashboard/SaveOrUpdateUser', data).done(function (answer) {
            say(answer.Item1 ? 'Saved.' : site.saveUserMessage(answer));
        });
    };
    var done = function (answer) { say(answer.Item1 ? 'Saved.' : 'Not saved.'); };

    $('#settingsLink').on('click', function (event) {
        event.preventDefault();
        $.get($(this).data('url'), function (html) { panel.html(html); });
    });
    panel.on('click', '#closeSettings', function () {
        panel.empty();
    }).on('click', '#changeOwnPassword', function () {
        saveUser({ userName: $('.settings').data('user-name'), password: $('#currentPassword').val(), type: 1, newPassword: $('#ownNewPassword').val() });
    }).on('click', '.resetButton', function () {
        var row = $(this).closest('tr');
        saveUser({ userName: row.data('user-name'), type: 2, newPassword: row.find('.resetPassword').val() });
    }).on('click', '#createUser', function () {
        saveUser({ userName: $('#newUserName').val(), type: 0, newPassword: $('#newUserPassword').val() }).done(function (answer) {
            if (answer.Item1) { $('#settingsLink').click(); }
        });
    }).on('click', '.deleteUser', function () {
        site.post(root + 'Dashboard/DeleteUser', { userName: $(this).closest('tr').data('user-name') }).done(function (answer) {
            done(answer);
            if (answer.Item1) { $('#settingsLink').click(); }
        });
    }).on('click', '#applyExport', function () {
        site.post(root + 'Dashboard/ApplyExportSettings', {
            userName: $('.settings').data('user-name'), checkedFields: $('.exportField:checked').map(function () { return this.value; }).get()
        }).done(done);
    }).on('click', '#applyCharts', function () {
        site.post(root + 'Dashboard/UpdateChartSettings', { checkedFields: $('.chartField:checked').map(function () { return this.value; }).get() }).done(done);
    });
});

// The answer of SaveOrUpdateUser: saved, password complex enough, old password right, new one differs.
site.saveUserMessage = function (answer) {
    if (answer.Item2 === false) {
        return 'The password needs at least 8 characters and three of: upper case, lower case, digits, special characters.';
    }
    if (answer.Item3 === false) {
        return 'The current password is wrong.';
    }
    if (answer.Item4 === false) {
        return 'The new password must differ from the current one.';
    }
    return 'The user was not saved: the name exists already, or the change is not allowed.';
};
