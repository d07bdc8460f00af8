// The Dashboard: drill-down from a count to the display list, chart settings, theme, refresh, and
// the counts that the server pushes.
$(function () {
    var root = site.root(), reload = function () { window.location.reload(); };

    $('.bar').on('click', function (event) {
        event.preventDefault();
        var bar = $(this);
        $.post(root + 'Dashboard/FilterChart', {
            filter: bar.data('filter'), filterName: bar.data('filter-name'), operatorFilter: bar.data('operator-filter'),
            initialValue: bar.data('initial-value'), finalValue: bar.data('final-value')
        }).done(function () { window.location.href = root + 'DisplayStatus'; });
    });
    $('.chartClose').on('click', function () {
        $.post(root + 'Dashboard/ChartClose', { chartName: $(this).closest('.chart').data('chart') }).done(reload);
    });
    $('.chartSwitch').on('click', function () {
        $.post(root + 'Dashboard/ChartSwitch', { chartName: $(this).closest('.chart').data('chart'), chartType: $(this).data('type') }).done(reload);
    });
    $('#chartSettingsButton').on('click', function () {
        var checked = $('input[name=checkedFields]:checked').map(function () { return this.value; }).get();
        site.post(root + 'Dashboard/UpdateChartSettings', { checkedFields: checked }).done(reload);
    });
    $('#themeSelect').on('change', function () {
        site.post(root + 'Dashboard/ChangeTheme', { theme: this.value }).done(reload);
    });
    $('#refreshButton').on('click', function () {
        $.get(root + 'Dashboard/Refresh').done(reload);
    });
});

$.connection.signalRHub.client.receiveCount = function (counts) {
    var total = Math.max(1, counts.DisplayStatus.OnCount + counts.DisplayStatus.DisconnectedCount);
    $('[data-count]').each(function () {
        var value = counts;
        $(this).data('count').split('.').forEach(function (name) { value = value[name]; });
        $(this).text(value).prev('.fill').css('--share', Math.round(100 * value / total));
    });
};
