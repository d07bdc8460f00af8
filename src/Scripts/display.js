// The display list: its filters and search, pages, export, and the control panels of one monitor
// or of the checked ones.
var display = {
    page: 1,
    filters: function () {
        var list = $('#monitorList');
        return {
            page: display.page,
            status: $('.statusBox').map(function () { return this.checked ? this.value : ''; }).get(),
            filter: list.data('filter'), filterName: list.data('filter-name'), operatorFilter: list.data('operator-filter'),
            initialValue: list.data('initial-value'), finalValue: list.data('final-value'),
            adGroupId: $('#adGroupId').val(), dropdownFilter: $('#dropdownFilter').val(), dropdownFilterValue: $('#dropdownFilterValue').val(),
            searchFilter: $('#searchFilter').val()
        };
    },
    load: function () {
        $.ajax({ url: $('#monitorList').data('url'), data: display.filters(), traditional: true }).done(function (html) { $('#monitorList').html(html); });
    },
    checked: function () {
        return $('.monitorBox:checked').closest('tr').map(function () { return $(this).data(); }).get();
    },
    message: function (text) { $('#displayMessage').text(text); }
};

$(function () {
    var root = site.root();
    display.load();

    $('#filters').on('change', '.statusBox, #dropdownFilterValue, #adGroupId', function () { display.page = 1; display.load(); });
    $('#searchFilter').on('input', function () { display.page = 1; display.load(); });
    $('#dropdownFilter').on('change', function () {
        var list = $(this).find(':selected').data('list');
        $('#dropdownFilterValue').empty();
        if (!list) { display.load(); return; }
        $.getJSON(root + 'DisplayStatus/GetDropdownList', { value: list }, function (answer) {
            $.each(answer.data, function (i, value) { $('#dropdownFilterValue').append($('<option>').val(value).text(value)); });
            display.load();
        });
    });
    $('#monitorList').on('click', '.pageLink', function (event) {
        event.preventDefault();
        display.page = $(this).data('page');
        display.load();
    }).on('change', '#selectAll', function () {
        $('.monitorBox').prop('checked', this.checked);
    });

    $('#exportButton').on('click', function () {
        var rows = display.checked();
        if (!rows.length) { display.message('Check the monitors to export.'); return; }
        site.post(root + 'DisplayStatus/ExportToExcel', {
            monitorIdList: rows.map(function (row) { return row.monitorId; }), serialList: rows.map(function (row) { return row.serialNumber; })
        }).done(function (answer) {
            if (answer.result) {
                window.location.href = root + 'DisplayStatus/DownloadFile';
            } else if (answer.select) {
                display.message('Choose the export fields in Settings first.');
            } else {
                display.message('The export failed.');
            }
        });
    });
});

$.connection.signalRHub.client.receiveData = function () { display.load(); };

// The control panel of one monitor (count 1) or of the checked ones (BatchControl keeps them).
var control = {
    open: function (action, data, target) {
        control.reopen = function () { control.open(action, data, target); };
        control.target = target;
        $.ajax({ url: site.root() + 'DisplayStatus/' + action, data: data, traditional: true }).done(function (html) {
            $('#controlPanel').html(html);
            $.post(site.root() + 'Dashboard/GetServerDateTime', function (answer) {
                var date = answer.Item3.split('/');
                $('#startTime').val(answer.Item2);
                $('#endDate').val(date[2] + '-' + date[0] + '-' + date[1]);
            });
        });
    },
    post: function (path, data) {
        var target = control.target;
        return site.post(site.root() + path, $.extend({ monitorId: target.monitorId, serialNumber: target.serialNumber, monitorCount: target.count, count: target.count }, data))
            .done(function (answer) {
                var ok = answer.result !== undefined ? answer.result : answer.Item1;
                $('#controlMessage').text(ok ? 'Done.' : 'Not done.');
            }).fail(function () { $('#controlMessage').text('Not done.'); });
    }
};

$(function () {
    $('#monitorList').on('click', '.controlButton', function () {
        var row = $(this).closest('tr').data();
        control.open('MonitorControl', { monitorId: row.monitorId, serialNumber: row.serialNumber }, { monitorId: row.monitorId, serialNumber: row.serialNumber, count: 1 });
    });
    $('#batchButton').on('click', function () {
        var rows = display.checked();
        if (!rows.length) { display.message('Check the monitors to control.'); return; }
        control.open('BatchControl', {
            monitorIDs: rows.map(function (row) { return row.monitorId; }), serialNumbers: rows.map(function (row) { return row.serialNumber; })
        }, { monitorId: rows[0].monitorId, serialNumber: rows[0].serialNumber, count: rows.length });
    });

    $('#controlPanel').on('click', '#closeControl', function () {
        $('#controlPanel').empty();
    }).on('input change', '.featureValue', function () {
        $(this).data('changed', true).siblings('output').text(this.value);
    }).on('click', '#setScreenAdjust', function () {
        var data = {};
        $('.feature').each(function (i) {
            var input = $(this).find('.featureValue');
            data['featureValues[' + i + '].Id'] = $(this).data('id');
            data['featureValues[' + i + '].FeatureType'] = $(this).data('feature-type');
            data['featureValues[' + i + '].Value'] = input.data('changed') && input.val() !== '' ? input.val() : 'false';
        });
        control.post('DisplayStatus/SetScreenAdjust', data);
    }).on('click', '.readFeature', function () {
        var feature = $(this).closest('.feature');
        control.post('DisplayStatus/GetFeatureValue', { featureEnum: feature.data('id') }).done(function (answer) {
            feature.find('output').text(answer.value);
        });
    }).on('click', '.theft', function () {
        control.post('DisplayStatus/' + $(this).data('action'), {
            pinLow: $('#pinLow').val(), pinHigh: $('#pinHigh').val(), newpinLow: $('#newpinLow').val(), newpinHigh: $('#newpinHigh').val(), minute: $('#minute').val()
        });
    }).on('click', '#sendVcp', function () {
        control.post('DisplayStatus/SendVCPCommands', { vcpId: $('#vcpId').val(), vcpValue: $('#vcpValue').val() });
    }).on('click', '#sendMessage', function () {
        control.post('DisplayStatus/SendMessage', { message: $('#message').val() });
    }).on('click', '#firmwareUpdate', function () {
        control.post('DisplayStatus/FirmwareUpdate', { firmwareUrl: $('#firmwareUrl').val() }).done(function poll() {
            control.post('DisplayStatus/Getfirmwarestatus', {}).done(function (answer) {
                $('#firmwareStatus').text(answer.status + ' ' + answer.statusmessage);
                if (answer.status === 'Executing') { setTimeout(poll, 2000); }
            });
        });
    }).on('click', '#applyProfile', function () {
        var profile = $('#profile :selected');
        control.post('DisplayStatus/ApplyProfile', { profileId: profile.val(), profileUniqueName: profile.data('unique-name') });
    }).on('click', '#reloadTags', function () {
        var assigned = $('.removeTag').map(function () { return $(this).data('tag-unique-name'); }).get();
        $.getJSON(site.root() + 'DisplayStatus/GetCommandStatus', { serialNumber: control.target.serialNumber }, function (answer) {
            $('#tag').empty().append(answer.data.filter(function (tag) { return assigned.indexOf(tag.TagUniqueName) < 0; }).map(function (tag) {
                return $('<option>').val(tag.TagId).attr('data-tag-unique-name', tag.TagUniqueName).text(tag.TagName);
            }));
        });
    }).on('click', '#applyTag', function () {
        var tag = $('#tag :selected');
        control.post('Dashboard/ApplyTag', { tagId: tag.val(), tagUniqueName: tag.data('tag-unique-name'), tagName: tag.text() }).done(function () { control.reopen(); });
    }).on('click', '.removeTag', function () {
        control.post('Dashboard/RemoveTag', { tagId: $(this).data('tag-id'), tagUniqueName: $(this).data('tag-unique-name') }).done(function () { control.reopen(); });
    }).on('click', '#saveSchedule', function () {
        control.post('Dashboard/SaveSchedule', {
            repeatDays: $('.scheduleDay:checked').map(function () { return this.value; }).get().join(','),
            startTime: $('#startTime').val(), isEndDateNone: $('#isEndDateNone').prop('checked'), endDate: $('#endDate').val(),
            powerOff: $('#powerOff').val(), occurs: $('#occurs').val()
        }).done(function (answer) { if (answer.Item1) { control.reopen(); } });
    }).on('click', '#deleteSchedule', function () {
        control.post('Dashboard/DeleteSchedule', {}).done(function (answer) { if (answer.Item1) { control.reopen(); } });
    });
});
