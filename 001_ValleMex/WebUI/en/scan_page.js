// Shared script of home.html and system_scan.html. UI/Pages/Home.cs and UI/Pages/SystemScan.cs
// call these models through main.html's callObjectMethodInIframeDomain (JSON as a string, enums as
// numbers) and the controls call back through window.external.
// Numbers below follow 002's Scanner/ScannerEnums.cs (aliases share one number).
var ScannerStates = { 0: 'Not scanned', 1: 'Scanning', 2: 'Paused', 3: 'Scan stopped', 4: 'Scan completed', 5: 'Updating', 6: 'Update stopped', 7: 'Update completed', 8: 'Update completed with errors' };
// What each ScannerStatus shows: idle, scan (running), paused, done (results), busy (updating).
var ScannerGroups = { 0: 'idle', 1: 'scan', 2: 'paused', 3: 'done', 4: 'done', 5: 'busy', 6: 'done', 7: 'done', 8: 'done' };
var DriverScanStates = { 0: 'Unknown', 1: 'Missing', 2: 'Out of date', 3: 'Up to date', 4: 'Scanning', 5: 'Paused', 6: 'Waiting', 7: 'Updating' };
var DriverFixStates = { 0: '', 1: '', 2: 'Downloading', 3: 'Installing', 4: 'Updated', 5: 'Update failed', 6: 'No match found' };

function createScanPage(pageClicked) {
    var rows = [];

    function $(id) { return document.getElementById(id); }
    function parse(json) { return typeof json === 'string' ? JSON.parse(json) : json; }
    function text(id, value) { $(id).textContent = value == null ? '' : String(value); }
    function show(id, visible) { $(id).className = visible ? '' : 'hide'; }
    function date(value) { return !value || value.indexOf('0001') === 0 ? '' : value.substring(0, 10); }
    function driverState(driver) {
        var fix = DriverFixStates[driver.FixState];
        return (DriverScanStates[driver.ScanState] || driver.ScanState) + (fix ? ' - ' + fix : '');
    }
    function canUpdate(driver) { return driver.ScanState === 1 || driver.ScanState === 2; }

    function element(tag, cls, content) {
        var e = document.createElement(tag);
        e.className = cls;
        e.textContent = content;
        return e;
    }

    function button(label, method, driver, category) {
        var b = element('button', '', label);
        b.addEventListener('click', function () { window.external[method](driver.Name, String(category)); });
        return b;
    }

    function showDriver(driver) {
        for (var i = 0; i < rows.length; i++) {
            var r = rows[i];
            r.row.className = driver && r.driver.Name === driver.Name && r.category === driver.Category ? 'driver selected' : 'driver';
        }
        show('driverInfo', !!driver);
        if (!driver) return;
        text('driverName', driver.Name);
        text('driverState', driverState(driver));
        text('driverVersion', driver.NewDriverVersion);
        text('driverDate', date(driver.NewDriverDate));
        text('driverInstallDate', date(driver.InstallDate));
        text('driverDetails', driver.DriverDetails);
        $('driverImage').src = driver.ImagePath || driver.Icon || '';
    }

    function addDriver(list, driver, category) {
        var row = element('div', 'driver', ''), name = element('span', 'name', driver.Name);
        name.addEventListener('click', function () {
            showDriver(driver);
            window.external.DriverSelectedClicked(driver.Name, String(category));
        });
        row.appendChild(name);
        row.appendChild(element('span', 'state', ' ' + driverState(driver) + ' '));
        if (canUpdate(driver)) {
            row.appendChild(button('Update', 'UpdateDriverClicked', driver, category));
            row.appendChild(button('Ignore', 'IgnoreDriverClicked', driver, category));
        }
        list.appendChild(row);
        rows.push({ row: row, driver: driver, category: category });
    }

    var buttons = document.getElementsByTagName('button');
    for (var i = 0; i < buttons.length; i++) {
        (function (b) {
            b.addEventListener('click', function () { window.external[pageClicked](Number(b.getAttribute('data-btn'))); });
        })(buttons[i]);
    }
    window.addEventListener('load', function () { window.external.OnCompleteLoading(location.pathname); });

    return {
        SystemInfoModel: {
            set: function (json) {
                var d = parse(json);
                text('systemType', d.SystemType);
                text('osName', (d.OsName || '') + ' ' + (d.BitVersion || ''));
                text('ram', d.Ram);
                text('processor', d.Processor);
                $('systemImage').src = d.ImagePath || '';
            }
        },
        DriversCategoryModel: {
            set: function (json) {
                var d = parse(json), list = $('drivers');
                list.innerHTML = '';
                rows = [];
                for (var i = 0; i < d.DriverCategories.length; i++) {
                    var c = d.DriverCategories[i];
                    // Category names come as HTML (e.g. "Ports (COM &amp; LPT)").
                    var heading = element('h4', 'category', '');
                    heading.innerHTML = c.Name + ' (' + (DriverScanStates[c.State] || c.State) + ')';
                    list.appendChild(heading);
                    for (var j = 0; j < c.Drivers.length; j++) {
                        addDriver(list, c.Drivers[j], c.Category);
                    }
                }
            },
            selectDriver: function (json) { showDriver(parse(json)); }
        },
        ScanSummaryModel: {
            set: function (json) {
                var d = parse(json);
                text('missing', d.Missing);
                text('outOfDate', d.OutOfDate);
                text('upToDate', d.UpToDate);
            }
        },
        ProgressModel: {
            set: function (json) {
                var d = parse(json), group = ScannerGroups[d.State];
                // Int32.MinValue (or any value outside 0-100) leaves the last percentage shown.
                if (d.Progress >= 0 && d.Progress <= 100) text('progress', d.Progress + '%');
                text('scannerState', ScannerStates[d.State] || d.State);
                text('fixed', d.Drivers.Fixed);
                text('unfixed', d.Drivers.Unfixed);
                show('btnScan', group === 'idle');
                show('btnPause', group === 'scan');
                show('btnResume', group === 'paused');
                show('btnStop', group === 'scan' || group === 'paused');
                show('btnRescan', group === 'done');
                show('btnUpdateDrivers', group === 'done' && Number(d.Drivers.Unfixed) > 0);
                show('btnRegisterNow', !d.IsRegistered);
            },
            startProgressBar: function () { show('progressBusy', true); },
            stopProgressBar: function () { show('progressBusy', false); }
        }
    };
}
