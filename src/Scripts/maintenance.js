// The Maintenance page: tags, profiles, onboarding monitors from a CSV file, and removing monitors
// that are not connected.
$(function () {
    var root = site.root(), message = function (answer, what) {
        $('#maintenanceMessage').text(what + (answer.Item1 ? ': done.' : ': not done.'));
    };
    var tagRow = function (tag) {
        var labels = $('#tagList').data();
        return $('<tr>').attr({ 'data-tag-id': tag.TagId, 'data-tag-unique-name': tag.TagUniqueName }).append(
            $('<td>').append('<input type="checkbox" class="tagBox" />'),
            $('<td>').append($('<input type="text" class="tagName" />').val(tag.TagName)),
            $('<td>').append($('<button type="button" class="updateTag">').text(labels.updateLabel), ' ',
                $('<button type="button" class="deleteTag">').text(labels.deleteLabel)));
    };
    var loadTags = function () {
        site.post(root + 'Dashboard/GetTags').done(function (tags) { $('#tagList').empty().append((tags || []).map(tagRow)); });
    };

    $('#saveTag').on('click', function () {
        site.post(root + 'Dashboard/SaveTag', { tagName: $('#newTagName').val() }).done(function (answer) { message(answer, 'Add tag'); loadTags(); });
    });
    $('#tagList').on('click', '.updateTag', function () {
        var row = $(this).closest('tr');
        site.post(root + 'Dashboard/UpdateTag', { tagId: row.data('tag-id'), tagUniqueName: row.data('tag-unique-name'), tagName: row.find('.tagName').val() })
            .done(function (answer) { message(answer, 'Rename tag'); loadTags(); });
    }).on('click', '.deleteTag', function () {
        site.post(root + 'Dashboard/DeleteTag', { tagUniqueName: $(this).closest('tr').data('tag-unique-name') }).done(function (answer) { message(answer, 'Delete tag'); loadTags(); });
    });
    $('#deleteTags').on('click', function () {
        var names = $('.tagBox:checked').closest('tr').map(function () { return $(this).data('tag-unique-name'); }).get();
        if (names.length) {
            site.post(root + 'Dashboard/DeleteMultipleTags', { tagList: names }).done(function (answer) { message(answer, 'Delete tags'); loadTags(); });
        }
    });

    var loadProfile = function () {
        var option = $('#profileSelect :selected');
        $.get($('#profileSelect').data('url'), { profileId: option.data('profile-id'), profileName: option.data('profile-name'), profileUniqueName: option.val() },
            function (html) { $('#profileEditor').html(html); });
    };
    var loadProfiles = function () {
        site.post(root + 'Dashboard/GetProfiles').done(function (profiles) {
            var selected = $('#profileSelect').val();
            $('#profileSelect option:not(:first)').remove();
            profiles.forEach(function (profile) {
                $('#profileSelect').append($('<option>').val(profile.ProfileUniqueName).text(profile.ProfileName)
                    .attr({ 'data-profile-id': profile.ProfileId, 'data-profile-name': profile.ProfileName }));
            });
            $('#profileSelect').val(selected);
            if (!$('#profileSelect').val()) { $('#profileSelect').val('createNewOption'); }
            loadProfile();
        });
    };
    var profileValues = function () {
        var data = { profileName: $('#profileName').val() };
        $('.profileFeature').each(function (i) {
            data['adjustValues[' + i + '].Id'] = $(this).data('id');
            data['adjustValues[' + i + '].FeatureValueId'] = $(this).data('feature-value-id');
            data['adjustValues[' + i + '].Value'] = $(this).find('.profileUse').prop('checked') ? $(this).find('.profileValue').val() : 'false';
        });
        return data;
    };
    $('#profileSelect').on('change', loadProfile);
    $('#profileEditor').on('input change', '.profileValue', function () {
        $(this).siblings('.profileUse').prop('checked', true);
    }).on('click', '#saveProfile', function () {
        site.post(root + 'Dashboard/SaveProfile', profileValues()).done(function (answer) { message(answer, 'Save profile'); loadProfiles(); });
    }).on('click', '#updateProfile', function () {
        var profile = $('.profile');
        site.post(root + 'Dashboard/UpdateProfile', $.extend(profileValues(), { profileId: profile.data('profile-id'), profileUniqueName: profile.data('profile-unique-name') }))
            .done(function (answer) { message(answer, 'Update profile'); loadProfiles(); });
    }).on('click', '#deleteProfile', function () {
        site.post(root + 'Dashboard/DeleteProfile', { profileUniqueName: $('.profile').data('profile-unique-name') })
            .done(function (answer) { message(answer, 'Delete profile'); loadProfiles(); });
    });
    loadProfile();

    $('#uploadButton').on('click', function () {
        var form = new FormData(), file = $('#onboardFile')[0].files[0];
        if (!file) { return; }
        form.append('file', file);
        $.ajax({ url: root + 'Dashboard/Upload', type: 'POST', data: form, processData: false, contentType: false, headers: { '__RequestVerificationToken': site.token() } })
            .done(function (answer) { if (answer.Item1) { window.location.reload(); } else { message(answer, 'Upload ' + file.name); } });
    });

    $('#listSearch').on('input', function () {
        $.get($('#notConnectedList').data('url'), { searchFilter: this.value }, function (html) { $('#notConnectedList').html(html); });
    });
    $('#deleteMonitorsButton').on('click', function () {
        var boxes = $('.notConnectedBox:checked'), onBoarded = [], disconnected = [];
        boxes.each(function () { ($(this).data('status') === 'Unknown' ? onBoarded : disconnected).push($(this).data('serial-number')); });
        if (!boxes.length) { return; }
        site.post(root + 'DisplayStatus/DeleteMonitors', { onBoardedSerialNumbers: onBoarded, disconnectedSerialNumbers: disconnected })
            .done(function () { window.location.reload(); });
    });
});
