/*
 * Builds the complete desktop web page, with HTML, CSS and script, as one string, with no
 * server-side state beyond the request. In the browser, the script pairs the PC for a device
 * token, logs in for a session token, and keeps both in localStorage. After login, or after
 * restoring an unexpired stored session through "/me", roles matched as waiter, kitchen or
 * cleaning have their tokens copied to the mobile storage keys and are redirected to the mobile
 * URL. Other roles get a reception booking list with check-in/out, payments and invoice printing.
 * That list reloads every 45 seconds until the stored expiry passes, which forces a logout.
 */
namespace RoomPilot.Services;

public sealed partial class MobileAppServer : IAsyncDisposable
{
    /// <summary>
    /// Static and pure apart from the interpolated helpers. The request only feeds the mobile link.
    /// Permission checks in the script only decide which buttons and sections render, and each
    /// action still posts to the API with the bearer token. A 401 reply from loading bookings,
    /// adding a payment or creating an invoice logs out. A failed "/me" clears only the session and
    /// keeps the device token, so the user can log in again without re-pairing. requestJson returns
    /// status 0 and ok false when fetch or JSON parsing throws, so callers treat network faults
    /// like other failures.
    /// </summary>
    private static string BuildDesktopConnectionPage(MobileHttpRequest request)
    {
        // Derived from the request with a "?device=mobile" suffix. It is used twice in the page:
        // as the sidebar link and as the MOBILE_URL constant that handoffMobileRoleSurface passes
        // to location.replace. replace does not leave the desktop page in history, so Back does
        // not return to it.
        var roleBaseUrl = GetRequestBaseUrl(request, "?device=mobile");
        // In this $$ raw string, only {{...}} is a C# interpolation hole. Single braces in CSS
        // rules, JS blocks and `${...}` template literals pass through literally. A new server
        // value therefore needs double braces. parseMoneyInput treats a comma as the decimal mark:
        // "1.234,50" drops its dots and becomes 1234.5, while "1234.50" keeps its dot and also
        // gives 1234.5. todayInputValue subtracts the timezone offset before toISOString, so at
        // UTC+2 (offset -120) it adds two hours and slices the local date. createInvoice opens its
        // window before awaiting the request, because browsers usually block pop-ups opened after
        // an await.
        return $$"""
<!doctype html>
<html lang="de">
<head>
    <meta charset="utf-8">
    <meta name="viewport" content="width=device-width, initial-scale=1">
    <title>RoomPilot Pro</title>
    <style>
        :root {
            color-scheme: light;
            font-family: "Segoe UI", Arial, sans-serif;
            color: #071733;
            background: #eef3f9;
            --primary: #1d72f3;
            --primary-dark: #0f4fba;
            --muted: #61708b;
            --border: #dbe6f4;
            --surface: #ffffff;
            --soft: #f7faff;
            --ok-bg: #dcfce7;
            --ok: #166534;
            --warn-bg: #fff7d6;
            --warn: #9a5b00;
            --work-bg: #dbeafe;
            --work: #1d4ed8;
            --bad-bg: #fee2e2;
            --bad: #b91c1c;
        }

        * { box-sizing: border-box; }
        body { margin: 0; min-height: 100dvh; background: #eef3f9; }
        button, input, select, textarea { font: inherit; }
        button { min-height: 40px; border: 0; border-radius: 7px; padding: 0 14px; color: #ffffff; background: var(--primary); font-weight: 800; cursor: pointer; }
        button.secondary { color: #071733; background: #eaf1fb; }
        button.danger { color: #991b1b; background: #fee2e2; }
        button:disabled { opacity: .64; cursor: default; }
        input, select, textarea { width: 100%; min-height: 42px; border: 1px solid #cbd8ea; border-radius: 7px; padding: 0 11px; background: #ffffff; }
        textarea { min-height: 76px; padding-top: 10px; resize: vertical; }
        .hidden { display: none !important; }
        .shell { min-height: 100dvh; display: grid; grid-template-columns: 280px 1fr; }
        aside { padding: 22px; background: #071733; color: #ffffff; }
        .brand { font-size: 24px; line-height: 1; font-weight: 900; }
        .brand span { display: block; margin-top: 6px; color: #b9c7de; font-size: 13px; font-weight: 500; }
        .side-actions { display: grid; gap: 10px; margin-top: 28px; }
        main { min-width: 0; padding: 22px; }
        .topbar { display: flex; align-items: center; justify-content: space-between; gap: 14px; margin-bottom: 18px; }
        h1 { margin: 0; font-size: 30px; line-height: 1.1; }
        .subtitle { margin-top: 5px; color: var(--muted); }
        .status-pill { display: inline-flex; align-items: center; gap: 8px; min-height: 36px; padding: 0 12px; border-radius: 999px; background: #eaf1fb; color: #071733; font-weight: 800; white-space: nowrap; }
        .dot { width: 10px; height: 10px; border-radius: 50%; background: #22c55e; }
        .panel { padding: 18px; border-radius: 8px; background: var(--surface); border: 1px solid var(--border); box-shadow: 0 10px 28px rgba(15, 23, 42, .06); }
        .auth-card { width: min(760px, 100%); margin: 60px auto; }
        .auth-grid { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 12px; margin-top: 14px; }
        .full { grid-column: 1 / -1; }
        label span { display: block; margin-bottom: 6px; color: #33445f; font-weight: 800; }
        .hint { color: var(--muted); font-size: 13px; line-height: 1.45; }
        .message { margin-top: 14px; padding: 12px; border-radius: 7px; background: var(--soft); border: 1px solid var(--border); color: var(--muted); }
        .error { color: var(--bad); font-weight: 800; }
        .metrics { display: grid; grid-template-columns: repeat(4, minmax(0, 1fr)); gap: 12px; margin-bottom: 14px; }
        .metric { padding: 16px; border-radius: 8px; background: var(--surface); border: 1px solid var(--border); }
        .metric strong { display: block; font-size: 28px; line-height: 1; }
        .metric span { display: block; margin-top: 7px; color: var(--muted); font-size: 12px; font-weight: 800; }
        .toolbar { display: grid; grid-template-columns: 1fr 280px auto; gap: 12px; align-items: center; margin-bottom: 14px; }
        .filters { display: flex; gap: 8px; overflow-x: auto; padding-bottom: 2px; }
        .tab { min-height: 36px; border-radius: 999px; padding: 0 13px; color: #071733; background: #eaf1fb; white-space: nowrap; }
        .tab.active { color: #ffffff; background: var(--primary); }
        .layout { display: grid; grid-template-columns: minmax(520px, 1.45fr) minmax(340px, .8fr); gap: 14px; align-items: start; }
        table { width: 100%; border-collapse: collapse; }
        th, td { padding: 12px 10px; border-bottom: 1px solid #e8eef6; text-align: left; vertical-align: top; }
        th { color: #61708b; font-size: 12px; text-transform: uppercase; letter-spacing: .04em; background: #f8fbff; }
        tbody tr { cursor: pointer; }
        tbody tr:hover { background: #f8fbff; }
        tbody tr.selected { background: #eaf2ff; }
        .num { text-align: right; white-space: nowrap; }
        .badge { display: inline-flex; align-items: center; min-height: 28px; padding: 0 10px; border-radius: 999px; font-size: 13px; font-weight: 800; white-space: nowrap; }
        .badge.clean { background: var(--ok-bg); color: var(--ok); }
        .badge.dirty { background: var(--warn-bg); color: var(--warn); }
        .badge.occupied { background: #ede9fe; color: #6d28d9; }
        .badge.blocked { background: var(--bad-bg); color: var(--bad); }
        .detail-title { display: flex; justify-content: space-between; align-items: flex-start; gap: 12px; margin-bottom: 12px; }
        .detail-title h2 { margin: 0; font-size: 22px; }
        .info-grid { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 10px; }
        .info { min-height: 64px; padding: 10px; border-radius: 7px; border: 1px solid #edf2f8; background: #f8fbff; }
        .info strong { display: block; margin-bottom: 4px; color: #33445f; font-size: 12px; }
        .detail-actions { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 10px; margin-top: 14px; }
        .detail-actions.single { grid-template-columns: 1fr; }
        .detail-section { margin-top: 14px; padding-top: 14px; border-top: 1px solid #e8eef6; }
        .detail-section h3 { margin: 0 0 10px; font-size: 15px; }
        .form-grid { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 10px; }
        .form-grid label span { font-size: 12px; }
        .empty { padding: 18px; border-radius: 8px; background: #f8fbff; border: 1px solid var(--border); color: var(--muted); }
        a { color: #bfdbfe; text-decoration: none; font-weight: 800; }
        @media (max-width: 980px) {
            .shell { grid-template-columns: 1fr; }
            aside { display: none; }
            main { padding: 16px; }
            .metrics, .layout, .toolbar, .auth-grid { grid-template-columns: 1fr; }
        }
    </style>
</head>
<body>
    <div class="shell">
        <aside>
            <div class="brand">RoomPilot Pro<span>Arbeitsplatz</span></div>
            <div class="side-actions">
                <a href="{{HtmlAttribute(roleBaseUrl)}}">Mobile Ansicht öffnen</a>
            </div>
        </aside>

        <main>
            <div class="topbar">
                <div>
                    <h1>RoomPilot Pro</h1>
                    <div class="subtitle">Anmeldung und automatische Rollenoberfläche</div>
                </div>
                <div class="status-pill"><span class="dot"></span><span id="connectionState">WLAN verbunden</span></div>
            </div>

            <section id="authView" class="panel auth-card">
                <h1>Anmelden</h1>
                <p class="hint">Dieser PC wird einmalig per Pairing-Code gekoppelt. Danach öffnet RoomPilot automatisch die passende Oberfläche zur angemeldeten Rolle.</p>
                <div id="pairPanel" class="auth-grid">
                    <label>
                        <span>Gerätename</span>
                        <input id="pairDeviceName" autocomplete="off" value="Rezeption PC">
                    </label>
                    <label>
                        <span>Pairing-Code</span>
                        <input id="pairCode" autocomplete="one-time-code" placeholder="Code aus Einstellungen">
                    </label>
                    <button id="pairButton" class="full">PC koppeln</button>
                </div>
                <p id="pairedHint" class="hint hidden">Dieser PC ist gekoppelt. Bitte mit einem Benutzerkonto anmelden.</p>
                <div id="loginPanel" class="auth-grid">
                    <label>
                        <span>Benutzername</span>
                        <input id="username" autocomplete="username">
                    </label>
                    <label>
                        <span>Passwort</span>
                        <input id="password" type="password" autocomplete="current-password">
                    </label>
                    <button id="loginButton" class="secondary full">Anmelden</button>
                </div>
                <button id="resetPairingButton" class="secondary hidden" style="margin-top: 12px;">Kopplung zurücksetzen</button>
                <div id="authMessage" class="message hidden"></div>
            </section>

            <section id="workView" class="hidden">
                <div class="metrics" id="metrics"></div>
                <div class="panel">
                    <div class="toolbar">
                        <div class="filters" id="filters"></div>
                        <input id="searchInput" placeholder="Gast, Buchung oder Zimmer suchen">
                        <button id="refreshButton">Aktualisieren</button>
                    </div>
                    <div class="layout">
                        <div id="bookingTable"></div>
                        <div id="bookingDetail" class="panel"></div>
                    </div>
                    <div id="syncMessage" class="hint" style="margin-top: 12px;">Noch nicht aktualisiert.</div>
                </div>
                <button id="logoutButton" class="secondary" style="margin-top: 12px;">Abmelden</button>
            </section>
        </main>
    </div>

    <script>
        const API_BASE = "{{BasePath}}";
        const MOBILE_URL = "{{HtmlAttribute(roleBaseUrl)}}";
        const DEVICE_TOKEN_KEY = "roompilot.desktop.deviceToken";
        const SESSION_TOKEN_KEY = "roompilot.desktop.sessionToken";
        const SESSION_EXPIRES_KEY = "roompilot.desktop.sessionExpiresAt";
        const MOBILE_DEVICE_TOKEN_KEY = "roompilot.mobile.deviceToken";
        const MOBILE_SESSION_TOKEN_KEY = "roompilot.mobile.sessionToken";
        const MOBILE_SESSION_EXPIRES_KEY = "roompilot.mobile.sessionExpiresAt";
        const frontDeskPermissionKeys = ["Dashboard", "Calendar", "Bookings", "Guests", "CheckInOut", "Services", "Payments", "Invoices"];
        const paymentMethods = [
            { value: "Cash", label: "Bar" },
            { value: "DebitCard", label: "EC-Karte" },
            { value: "CreditCard", label: "Kreditkarte" },
            { value: "BankTransfer", label: "Ueberweisung" },
            { value: "Voucher", label: "Gutschein" },
            { value: "Other", label: "Sonstige" }
        ];
        const filters = [
            { key: "today", label: "Heute" },
            { key: "arrivals", label: "Anreisen" },
            { key: "departures", label: "Abreisen" },
            { key: "inhouse", label: "Im Haus" },
            { key: "balance", label: "Offene Salden" },
            { key: "all", label: "Alle" }
        ];

        let deviceToken = localStorage.getItem(DEVICE_TOKEN_KEY) || "";
        let sessionToken = localStorage.getItem(SESSION_TOKEN_KEY) || "";
        let sessionExpiresAt = localStorage.getItem(SESSION_EXPIRES_KEY) || "";
        let profile = null;
        let bookings = [];
        let activeFilter = "today";
        let selectedBookingId = 0;

        const authView = document.getElementById("authView");
        const workView = document.getElementById("workView");
        const authMessage = document.getElementById("authMessage");
        const syncMessage = document.getElementById("syncMessage");
        const searchInput = document.getElementById("searchInput");

        document.getElementById("pairButton").addEventListener("click", pairDevice);
        document.getElementById("loginButton").addEventListener("click", login);
        document.getElementById("resetPairingButton").addEventListener("click", resetPairing);
        document.getElementById("refreshButton").addEventListener("click", () => loadReception());
        document.getElementById("logoutButton").addEventListener("click", () => logout());
        searchInput.addEventListener("input", renderBookings);

        renderFilters();
        refreshAuthView();
        if (hasValidSession()) {
            restoreSession();
        } else {
            clearSession();
        }

        setInterval(() => {
            if (hasValidSession() && !workView.classList.contains("hidden")) {
                loadReception(true);
            }
            else if (!workView.classList.contains("hidden")) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
            }
        }, 45000);

        async function pairDevice() {
            const deviceName = document.getElementById("pairDeviceName").value.trim() || "Rezeption PC";
            const pairingCode = document.getElementById("pairCode").value.trim();
            if (!pairingCode) {
                showAuthMessage("Bitte den Pairing-Code aus RoomPilot eingeben.", true);
                return;
            }

            const result = await postJson("/pair", { deviceName, pairingCode }, false);
            if (!result.ok) {
                showAuthMessage("Kopplung fehlgeschlagen. Bitte Pairing-Code prüfen.", true);
                return;
            }

            deviceToken = result.data.deviceToken;
            localStorage.setItem(DEVICE_TOKEN_KEY, deviceToken);
            clearSession();
            refreshAuthView();
            showAuthMessage("PC gekoppelt. Bitte jetzt anmelden.", false);
        }

        async function login() {
            if (!deviceToken) {
                showAuthMessage("Bitte diesen PC zuerst mit dem Pairing-Code koppeln.", true);
                return;
            }

            const username = document.getElementById("username").value.trim();
            const password = document.getElementById("password").value;
            if (!username || !password) {
                showAuthMessage("Bitte Benutzername und Passwort eingeben.", true);
                return;
            }

            const result = await postJson("/login", { username, password, deviceToken, deviceName: "Rezeption PC" }, false);
            if (!result.ok) {
                showAuthMessage("Anmeldung fehlgeschlagen.", true);
                return;
            }

            profile = result.data;
            sessionToken = result.data.token;
            sessionExpiresAt = result.data.expiresAt;
            localStorage.setItem(SESSION_TOKEN_KEY, sessionToken);
            localStorage.setItem(SESSION_EXPIRES_KEY, sessionExpiresAt);
            if (handoffMobileRoleSurface()) {
                return;
            }

            showWork();
            await loadReception();
        }

        async function restoreSession() {
            const result = await getJson("/me");
            if (!result.ok) {
                clearSession();
                refreshAuthView();
                return;
            }

            profile = result.data;
            if (handoffMobileRoleSurface()) {
                return;
            }

            showWork();
            await loadReception();
        }

        function handoffMobileRoleSurface() {
            const fixedRole = getFixedRoleKey();
            if (fixedRole !== "waiter" && fixedRole !== "kitchen" && fixedRole !== "cleaning") {
                return false;
            }

            localStorage.setItem(MOBILE_DEVICE_TOKEN_KEY, deviceToken);
            localStorage.setItem(MOBILE_SESSION_TOKEN_KEY, sessionToken);
            localStorage.setItem(MOBILE_SESSION_EXPIRES_KEY, sessionExpiresAt);
            window.location.replace(MOBILE_URL);
            return true;
        }

        async function loadReception(silent = false) {
            if (!hasAnyPermission(frontDeskPermissionKeys)) {
                renderNoDesktopAccess();
                return;
            }

            if (!silent) {
                syncMessage.textContent = "Rezeption wird geladen ...";
            }

            if (!hasPermission("Bookings") && !hasPermission("CheckInOut")) {
                bookings = [];
                renderMetrics();
                document.getElementById("bookingTable").innerHTML = `<div class="empty">Für diese Rolle sind noch keine Desktop-Buchungsdaten freigegeben.</div>`;
                document.getElementById("bookingDetail").innerHTML = `<div class="empty">Für die Rezeptionsliste werden Reservierungen oder Check-in / Check-out benötigt.</div>`;
                syncMessage.textContent = "Keine Buchungsrechte für diese Ansicht.";
                return;
            }

            const result = await getJson("/bookings");
            if (result.status === 401) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!result.ok) {
                syncMessage.innerHTML = "<span class='error'>Rezeptionsdaten konnten nicht geladen werden.</span>";
                return;
            }

            bookings = result.data;
            if (!selectedBookingId || !bookings.some(item => item.id === selectedBookingId)) {
                selectedBookingId = getVisibleBookings()[0]?.id || 0;
            }

            const typed = readTypedInput(document.getElementById("bookingDetail"));
            renderMetrics();
            renderBookings();
            restoreTypedInput(typed);
            syncMessage.textContent = "Aktualisiert: " + new Date().toLocaleTimeString("de-DE", { hour: "2-digit", minute: "2-digit" });
        }

        async function setBookingStatus(bookingId, action) {
            const result = await postJson(`/bookings/${bookingId}/${action}`, {}, true);
            if (!result.ok) {
                syncMessage.innerHTML = "<span class='error'>Der Aufenthaltsstatus konnte nicht gespeichert werden.</span>";
                return;
            }

            await loadReception(true);
        }

        async function addPayment(bookingId, button) {
            const amountField = document.getElementById(`paymentAmount-${bookingId}`);
            const amount = parseMoneyInput(amountField?.value);
            if (!Number.isFinite(amount) || amount <= 0) {
                syncMessage.innerHTML = "<span class='error'>Bitte einen gueltigen Zahlungsbetrag eingeben.</span>";
                amountField?.focus();
                return;
            }

            const payload = {
                bookingId,
                amount,
                paymentMethod: document.getElementById(`paymentMethod-${bookingId}`)?.value || "Cash",
                paymentDate: document.getElementById(`paymentDate-${bookingId}`)?.value || todayInputValue(),
                reference: document.getElementById(`paymentReference-${bookingId}`)?.value || "",
                notes: document.getElementById(`paymentNotes-${bookingId}`)?.value || ""
            };

            if (button) button.disabled = true;
            const result = await postJson("/payments", payload, true);
            if (button) button.disabled = false;

            if (result.status === 401) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!result.ok || !result.data?.booking) {
                syncMessage.innerHTML = "<span class='error'>Die Zahlung konnte nicht gespeichert werden.</span>";
                return;
            }

            updateBooking(result.data.booking);
            syncMessage.textContent = "Zahlung gebucht: " + formatMoney(amount);
        }

        async function createInvoice(bookingId, button) {
            if (button) button.disabled = true;
            syncMessage.textContent = "Rechnung wird vorbereitet ...";

            const printWindow = window.open("", "_blank");
            const result = await postJson(`/bookings/${bookingId}/invoice`, {}, true);
            if (button) button.disabled = false;

            if (result.status === 401) {
                printWindow?.close();
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!result.ok || !result.data?.html) {
                printWindow?.close();
                syncMessage.innerHTML = "<span class='error'>Die Rechnung konnte nicht erstellt werden.</span>";
                return;
            }

            if (result.data.booking) {
                updateBooking(result.data.booking);
            }

            if (!printWindow) {
                syncMessage.innerHTML = "<span class='error'>Der Druckdialog wurde blockiert. Bitte Pop-ups fuer diese Seite erlauben.</span>";
                return;
            }

            let printed = false;
            const printOnce = () => {
                if (printed) return;
                printed = true;
                printWindow.focus();
                printWindow.print();
            };

            printWindow.addEventListener("load", printOnce, { once: true });
            printWindow.document.open();
            printWindow.document.write(result.data.html);
            printWindow.document.close();
            setTimeout(printOnce, 700);

            const invoiceNumber = result.data.invoice?.invoiceNumber || "Rechnung";
            syncMessage.textContent = invoiceNumber + " wurde zum Drucken geoeffnet.";
        }

        function updateBooking(updatedBooking) {
            const index = bookings.findIndex(item => item.id === updatedBooking.id);
            if (index >= 0) {
                bookings[index] = updatedBooking;
            } else {
                bookings.unshift(updatedBooking);
            }

            selectedBookingId = updatedBooking.id;
            renderMetrics();
            renderBookings();
        }

        function renderNoDesktopAccess() {
            document.getElementById("metrics").innerHTML = "";
            document.getElementById("filters").innerHTML = "";
            document.getElementById("bookingTable").innerHTML = `<div class="empty">Für diese Rolle gibt es keine Desktop-Oberfläche. Housekeeping, Kellner und Küchen-/Barabläufe bleiben bewusst mobil.</div>`;
            document.getElementById("bookingDetail").innerHTML = `<div class="empty">Bitte auf Smartphone oder Tablet öffnen.</div>`;
            syncMessage.textContent = "";
        }

        function renderMetrics() {
            const today = new Date();
            const arrivals = bookings.filter(item => sameDate(item.checkinDate, today) && item.status === "Reserved").length;
            const departures = bookings.filter(item => sameDate(item.checkoutDate, today) && item.status === "CheckedIn").length;
            const inHouse = bookings.filter(item => item.status === "CheckedIn").length;
            const openBalance = bookings.filter(item => Number(item.balance || 0) > 0).length;
            document.getElementById("metrics").innerHTML = `
                <div class="metric"><strong>${arrivals}</strong><span>Anreisen heute</span></div>
                <div class="metric"><strong>${departures}</strong><span>Abreisen heute</span></div>
                <div class="metric"><strong>${inHouse}</strong><span>Im Haus</span></div>
                <div class="metric"><strong>${openBalance}</strong><span>Offene Salden</span></div>
            `;
        }

        function renderFilters() {
            const container = document.getElementById("filters");
            container.innerHTML = filters.map(filter => (
                `<button class="tab ${filter.key === activeFilter ? "active" : ""}" data-filter="${filter.key}">${filter.label}</button>`
            )).join("");

            container.querySelectorAll("button").forEach(button => {
                button.addEventListener("click", () => {
                    activeFilter = button.dataset.filter;
                    selectedBookingId = 0;
                    renderFilters();
                    renderBookings();
                });
            });
        }

        function getVisibleBookings() {
            const query = searchInput.value.trim().toLowerCase();
            return bookings.filter(booking => {
                if (activeFilter === "all" && (booking.status === "Cancelled" || booking.status === "NoShow")) return false;
                if (activeFilter === "arrivals" && !(sameDate(booking.checkinDate, new Date()) && booking.status === "Reserved")) return false;
                if (activeFilter === "departures" && !(sameDate(booking.checkoutDate, new Date()) && booking.status === "CheckedIn")) return false;
                if (activeFilter === "inhouse" && booking.status !== "CheckedIn") return false;
                if (activeFilter === "balance" && Number(booking.balance || 0) <= 0) return false;
                if (activeFilter === "today") {
                    const isToday = (sameDate(booking.checkinDate, new Date()) && booking.status === "Reserved") ||
                        (sameDate(booking.checkoutDate, new Date()) && booking.status === "CheckedIn") ||
                        booking.status === "CheckedIn";
                    if (!isToday) return false;
                }

                if (!query) return true;
                const haystack = `${booking.bookingNumber} ${booking.guestName} ${booking.roomNumber} ${booking.statusText}`.toLowerCase();
                return haystack.includes(query);
            }).sort((a, b) => new Date(a.checkinDate) - new Date(b.checkinDate));
        }

        function renderBookings() {
            const visible = getVisibleBookings();
            if (!selectedBookingId || !visible.some(item => item.id === selectedBookingId)) {
                selectedBookingId = visible[0]?.id || 0;
            }

            if (visible.length === 0) {
                document.getElementById("bookingTable").innerHTML = `<div class="empty">Keine Buchungen in dieser Ansicht.</div>`;
                renderDetail(null);
                return;
            }

            document.getElementById("bookingTable").innerHTML = `
                <table>
                    <thead>
                        <tr>
                            <th>Buchung</th>
                            <th>Gast</th>
                            <th>Zimmer</th>
                            <th>Aufenthalt</th>
                            <th>Zahlung</th>
                            <th class="num">Saldo</th>
                        </tr>
                    </thead>
                    <tbody>
                        ${visible.map(booking => `
                            <tr class="${booking.id === selectedBookingId ? "selected" : ""}" data-id="${booking.id}">
                                <td><strong>${escapeHtml(booking.bookingNumber)}</strong><br><span class="badge ${bookingStatusClass(booking.status)}">${escapeHtml(booking.statusText || booking.status)}</span></td>
                                <td>${escapeHtml(booking.guestName || "-")}</td>
                                <td>${escapeHtml(booking.roomNumber || "-")}</td>
                                <td>${formatDate(booking.checkinDate)}<br>${formatDate(booking.checkoutDate)}</td>
                                <td>${escapeHtml(booking.paymentStatusText || "-")}</td>
                                <td class="num">${formatMoney(booking.balance || 0)}</td>
                            </tr>
                        `).join("")}
                    </tbody>
                </table>
            `;

            document.querySelectorAll("#bookingTable tbody tr").forEach(row => {
                row.addEventListener("click", () => {
                    selectedBookingId = Number(row.dataset.id);
                    renderBookings();
                });
            });

            renderDetail(visible.find(item => item.id === selectedBookingId) || visible[0]);
        }

        function renderDetail(booking) {
            const target = document.getElementById("bookingDetail");
            if (!booking) {
                target.innerHTML = `<div class="empty">Keine Buchung ausgewaehlt.</div>`;
                return;
            }

            const canCheckInOut = hasPermission("CheckInOut");
            const canInvoices = hasPermission("Invoices");
            const canPayments = hasPermission("Payments") || canInvoices;
            const checkIn = canCheckInOut && booking.status === "Reserved"
                ? `<button onclick="setBookingStatus(${booking.id}, 'check-in')">Einchecken</button>`
                : "";
            const checkOut = canCheckInOut && booking.status === "CheckedIn"
                ? `<button onclick="setBookingStatus(${booking.id}, 'check-out')">Auschecken</button>`
                : "";
            const balance = Math.max(Number(booking.balance || 0), 0);
            const paymentSection = canPayments ? `
                <div class="detail-section">
                    <h3>Zahlung annehmen</h3>
                    <div class="form-grid">
                        <label>
                            <span>Betrag</span>
                            <input id="paymentAmount-${booking.id}" inputmode="decimal" value="${formatAmountInput(balance)}">
                        </label>
                        <label>
                            <span>Zahlungsart</span>
                            <select id="paymentMethod-${booking.id}">
                                ${paymentMethods.map(method => `<option value="${method.value}">${method.label}</option>`).join("")}
                            </select>
                        </label>
                        <label>
                            <span>Datum</span>
                            <input id="paymentDate-${booking.id}" type="date" value="${todayInputValue()}">
                        </label>
                        <label>
                            <span>Referenz</span>
                            <input id="paymentReference-${booking.id}" placeholder="Beleg, Terminal, Vermerk">
                        </label>
                        <label class="full">
                            <span>Notiz</span>
                            <textarea id="paymentNotes-${booking.id}"></textarea>
                        </label>
                    </div>
                    <div class="detail-actions single">
                        <button onclick="addPayment(${booking.id}, this)">Zahlung buchen</button>
                    </div>
                </div>
            ` : "";
            const invoiceSection = canInvoices ? `
                <div class="detail-section">
                    <h3>Abrechnung</h3>
                    <div class="detail-actions single">
                        <button class="secondary" onclick="createInvoice(${booking.id}, this)">Rechnung erstellen / drucken</button>
                    </div>
                </div>
            ` : "";

            target.innerHTML = `
                <div class="detail-title">
                    <div>
                        <h2>${escapeHtml(booking.bookingNumber)}</h2>
                        <div class="subtitle">${escapeHtml(booking.guestName || "-")}</div>
                    </div>
                    <span class="badge ${bookingStatusClass(booking.status)}">${escapeHtml(booking.statusText || booking.status)}</span>
                </div>
                <div class="info-grid">
                    <div class="info"><strong>Zimmer</strong>${escapeHtml(booking.roomNumber || "-")}</div>
                    <div class="info"><strong>Aufenthalt</strong>${formatDate(booking.checkinDate)} bis ${formatDate(booking.checkoutDate)}</div>
                    <div class="info"><strong>Personen</strong>${escapeHtml((booking.adults || 0) + " Erw. / " + (booking.children || 0) + " Kinder")}</div>
                    <div class="info"><strong>Zahlung</strong>${escapeHtml(booking.paymentStatusText || "-")} - ${formatMoney(booking.balance || 0)}</div>
                    <div class="info full"><strong>Hinweise</strong>${escapeHtml(booking.notes || "Keine Hinweise")}</div>
                </div>
                ${checkIn || checkOut ? `<div class="detail-actions">${checkIn}${checkOut}</div>` : ""}
                ${paymentSection}
                ${invoiceSection}
            `;
        }

        function showWork() {
            authView.classList.add("hidden");
            workView.classList.remove("hidden");
            showAuthMessage("", false);
        }

        function logout(message = "") {
            clearSession();
            profile = null;
            bookings = [];
            selectedBookingId = 0;
            workView.classList.add("hidden");
            authView.classList.remove("hidden");
            refreshAuthView();
            if (message) {
                showAuthMessage(message, true);
            }
        }

        function resetPairing() {
            deviceToken = "";
            localStorage.removeItem(DEVICE_TOKEN_KEY);
            clearSession();
            refreshAuthView();
            showAuthMessage("Die Kopplung wurde lokal entfernt. Bitte erneut koppeln.", false);
        }

        function clearSession() {
            sessionToken = "";
            sessionExpiresAt = "";
            localStorage.removeItem(SESSION_TOKEN_KEY);
            localStorage.removeItem(SESSION_EXPIRES_KEY);
        }

        function hasValidSession() {
            return Boolean(sessionToken && sessionExpiresAt && new Date(sessionExpiresAt).getTime() > Date.now());
        }

        function refreshAuthView() {
            const paired = Boolean(deviceToken);
            document.getElementById("pairPanel").classList.toggle("hidden", paired);
            document.getElementById("pairedHint").classList.toggle("hidden", !paired);
            document.getElementById("resetPairingButton").classList.toggle("hidden", !paired);
            document.getElementById("loginButton").disabled = !paired;
        }

        function getFixedRoleKey() {
            const roleName = String(profile?.user?.roleName || "").toLocaleLowerCase("de-DE");
            if (roleName.includes("rezeption")) return "reception";
            if (roleName.includes("kellner")) return "waiter";
            if (roleName.includes("küche") || roleName.includes("kueche") || roleName.includes("kitchen")) return "kitchen";
            if (roleName.includes("reinigung") || roleName.includes("housekeep")) return "cleaning";
            return "";
        }

        function hasPermission(permissionKey) {
            return (profile?.user?.permissions || []).includes(permissionKey);
        }

        function hasAnyPermission(permissionKeys) {
            return permissionKeys.some(permissionKey => hasPermission(permissionKey));
        }

        async function getJson(path) {
            return requestJson(path, { method: "GET" }, true);
        }

        async function postJson(path, body, auth) {
            return requestJson(path, {
                method: "POST",
                headers: { "Content-Type": "application/json" },
                body: JSON.stringify(body)
            }, auth);
        }

        async function requestJson(path, options, auth) {
            const headers = { ...(options.headers || {}), "Accept": "application/json" };
            if (auth && sessionToken) {
                headers.Authorization = "Bearer " + sessionToken;
            }

            try {
                const response = await fetch(API_BASE + path, { ...options, headers });
                const text = await response.text();
                const data = text ? JSON.parse(text) : null;
                return { ok: response.ok, status: response.status, data };
            } catch {
                return { ok: false, status: 0, data: null };
            }
        }

        function bookingStatusClass(status) {
            if (status === "Reserved") return "dirty";
            if (status === "CheckedIn") return "occupied";
            if (status === "CheckedOut") return "clean";
            return "blocked";
        }

        function sameDate(value, compareDate) {
            if (!value) return false;
            const date = new Date(value);
            return date.getFullYear() === compareDate.getFullYear() &&
                date.getMonth() === compareDate.getMonth() &&
                date.getDate() === compareDate.getDate();
        }

        function formatDate(value) {
            return value ? new Date(value).toLocaleDateString("de-DE", { day: "2-digit", month: "2-digit", year: "numeric" }) : "-";
        }

        function formatMoney(value) {
            return Number(value || 0).toLocaleString("de-DE", { style: "currency", currency: "EUR" });
        }

        function formatAmountInput(value) {
            return Number(value || 0).toLocaleString("de-DE", {
                minimumFractionDigits: 2,
                maximumFractionDigits: 2
            });
        }

        function parseMoneyInput(value) {
            const text = String(value || "").trim().replace(/\s/g, "");
            if (!text) return Number.NaN;
            const normalized = text.includes(",")
                ? text.replace(/\./g, "").replace(",", ".")
                : text.replace(/,/g, "");
            return Number(normalized);
        }

        function todayInputValue() {
            const now = new Date();
            const localDate = new Date(now.getTime() - now.getTimezoneOffset() * 60000);
            return localDate.toISOString().slice(0, 10);
        }

        function showAuthMessage(message, error) {
            authMessage.textContent = message;
            authMessage.classList.toggle("hidden", !message);
            authMessage.classList.toggle("error", error);
        }

{{TypedInputScript}}

        function escapeHtml(value) {
            return String(value ?? "")
                .replaceAll("&", "&amp;")
                .replaceAll("<", "&lt;")
                .replaceAll(">", "&gt;")
                .replaceAll('"', "&quot;")
                .replaceAll("'", "&#039;");
        }
    </script>
</body>
</html>
""";
    }
}
