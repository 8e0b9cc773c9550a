/*
 * Serves a single phone web page as one string. The page pairs the device with a one-time code,
 * then signs a user in for a session that is kept in localStorage until its expiry time. After
 * sign-in it shows only the work areas that the user's role name and permission list allow. Its
 * script talks only to JSON endpoints under the server's base path, and it re-renders lists from
 * module-level state after each load. While the session holds, it silently reloads the active area
 * every 30 seconds. A shared script constant is spliced into the page so that these background
 * reloads put back typed values and the focused field.
 */
namespace RoomPilot.Services;

public sealed partial class MobileAppServer : IAsyncDisposable
{
    /// <summary>
    /// Both pages keep what was typed over their background refresh with this one script.
    /// </summary>
    private const string TypedInputScript = """
        // A refresh redraws the forms: the values typed there before it, and the field being typed
        // in, are put back by the fields' ids. A choice that the new list no longer offers is left.
        function readTypedInput(container) {
            return {
                values: [...container.querySelectorAll("input[id], select[id], textarea[id]")]
                    .filter(field => field.value !== field.defaultValue)
                    .map(field => [field.id, field.value]),
                focusedId: container.contains(document.activeElement) ? document.activeElement.id : ""
            };
        }

        function restoreTypedInput(typed) {
            typed.values.forEach(([id, value]) => {
                const field = document.getElementById(id);
                if (field && (field.tagName !== "SELECT" || [...field.options].some(option => option.value === value))) {
                    field.value = value;
                }
            });
            if (typed.focusedId) document.getElementById(typed.focusedId)?.focus();
        }
""";

    /// <summary>
    /// Returns the page text, with only the base path and the typed-input script filled in. In the
    /// page, pairing stores a device token, and login needs that token before it stores the session
    /// token and expiresAt. On load, a stored session that has not expired is checked with /me; any
    /// other stored session is cleared. A 401 from a load or submit logs the user out with a
    /// message. Room and order status changes are shown at once. They are rolled back to the
    /// previous status and text if the POST fails, and reloaded from the server if it succeeds.
    /// </summary>
    private static string BuildConnectionPage(MobileHttpRequest request)
    {
        // The $$ raw literal treats only doubled braces as holes, so single braces in the CSS and
        // script stay literal, and any new hole must use doubled braces. Both holes land inside
        // the script, which makes readTypedInput and restoreTypedInput globals that loadOrderEntry
        // and loadFrontDesk can call around their re-render. When a comma is present,
        // parseMoneyInput treats it as the decimal mark: "1.234,50" loses its dots and becomes
        // 1234.5, while "12.5" stays 12.5. Payment fields start at the positive balance shown with
        // two decimals, so a balance of 80 appears as "80,00".
        return $$"""
<!doctype html>
<html lang="de">
<head>
    <meta charset="utf-8">
    <meta name="viewport" content="width=device-width, initial-scale=1">
    <title>RoomPilot Mobil</title>
    <style>
        :root {
            color-scheme: light;
            font-family: "Segoe UI", Arial, sans-serif;
            background: #f3f6fb;
            color: #071733;
            --primary: #1d72f3;
            --primary-dark: #0f4fba;
            --muted: #61708b;
            --border: #dbe6f4;
            --ok-bg: #dcfce7;
            --ok: #166534;
            --warn-bg: #fff7d6;
            --warn: #9a5b00;
            --work-bg: #dbeafe;
            --work: #1d4ed8;
            --bad-bg: #fee2e2;
            --bad: #b91c1c;
        }

        * {
            box-sizing: border-box;
        }

        body {
            margin: 0;
            min-height: 100dvh;
            background: #f3f6fb;
        }

        .app-shell {
            width: min(980px, 100%);
            min-height: 100dvh;
            margin: 0 auto;
            background: #ffffff;
            box-shadow: 0 16px 46px rgba(15, 23, 42, 0.10);
        }

        header {
            position: sticky;
            top: 0;
            z-index: 2;
            padding: 18px 18px 14px;
            background: #071733;
            color: #ffffff;
        }

        header .topline {
            display: flex;
            align-items: center;
            justify-content: space-between;
            gap: 12px;
        }

        h1 {
            margin: 0;
            font-size: clamp(24px, 6vw, 34px);
            line-height: 1.05;
        }

        .subtitle {
            margin: 6px 0 0;
            color: #b9c7de;
            font-size: 14px;
        }

        .online {
            display: inline-flex;
            align-items: center;
            gap: 8px;
            padding: 8px 10px;
            border-radius: 999px;
            background: rgba(34, 197, 94, 0.16);
            color: #bbf7d0;
            font-size: 13px;
            font-weight: 700;
            white-space: nowrap;
        }

        .dot {
            width: 10px;
            height: 10px;
            border-radius: 50%;
            background: #22c55e;
        }

        main {
            padding: 18px;
        }

        p {
            margin: 0 0 16px;
            color: var(--muted);
            font-size: 16px;
            line-height: 1.55;
        }

        .panel {
            padding: 18px;
            border-radius: 10px;
            background: #f8fbff;
            border: 1px solid var(--border);
        }

        .panel + .panel {
            margin-top: 14px;
        }

        .label {
            display: block;
            margin: 0 0 6px;
            color: #33445f;
            font-weight: 700;
        }

        .hint {
            color: var(--muted);
            font-size: 13px;
            line-height: 1.45;
        }

        input, select, textarea {
            width: 100%;
            min-height: 48px;
            border: 1px solid #cbd8ea;
            border-radius: 8px;
            padding: 0 12px;
            font: inherit;
            background: #ffffff;
        }

        textarea {
            min-height: 80px;
            padding-top: 10px;
            resize: vertical;
        }

        .grid {
            display: grid;
            grid-template-columns: repeat(2, minmax(0, 1fr));
            gap: 12px;
        }

        .grid .full {
            grid-column: 1 / -1;
        }

        button {
            min-height: 48px;
            border: 0;
            border-radius: 8px;
            padding: 0 14px;
            font: inherit;
            font-weight: 800;
            color: #ffffff;
            background: var(--primary);
            cursor: pointer;
        }

        button.secondary {
            color: #071733;
            background: #eaf1fb;
        }

        button.ghost {
            min-height: 40px;
            color: #eaf2ff;
            background: rgba(255, 255, 255, 0.14);
        }

        button:disabled {
            opacity: 0.72;
            cursor: default;
        }

        .actions button.working {
            color: var(--work);
            background: var(--work-bg);
            opacity: 1;
        }

        .tabs {
            display: flex;
            gap: 8px;
            overflow-x: auto;
            padding: 2px 0 12px;
        }

        .tab {
            min-height: 38px;
            border-radius: 999px;
            padding: 0 14px;
            color: #071733;
            background: #eaf1fb;
            white-space: nowrap;
        }

        .tab.active {
            color: #ffffff;
            background: var(--primary);
        }

        .summary {
            display: grid;
            grid-template-columns: repeat(auto-fit, minmax(150px, 1fr));
            gap: 10px;
            margin-bottom: 14px;
        }

        .metric {
            padding: 12px;
            border-radius: 10px;
            border: 1px solid var(--border);
            background: #ffffff;
        }

        .metric strong {
            display: block;
            font-size: 24px;
        }

        .metric span {
            color: var(--muted);
            font-weight: 700;
            font-size: 12px;
        }

        .room-list {
            display: grid;
            gap: 12px;
        }

        .room-card {
            padding: 16px;
            border: 1px solid var(--border);
            border-radius: 12px;
            background: #ffffff;
            box-shadow: 0 8px 20px rgba(15, 23, 42, 0.06);
        }

        .room-head {
            display: flex;
            justify-content: space-between;
            align-items: flex-start;
            gap: 12px;
        }

        .room-number {
            font-size: 28px;
            line-height: 1;
            font-weight: 900;
        }

        .room-type {
            margin-top: 4px;
            color: var(--muted);
        }

        .badge {
            display: inline-flex;
            align-items: center;
            min-height: 30px;
            padding: 0 10px;
            border-radius: 999px;
            font-size: 14px;
            font-weight: 800;
            text-align: center;
        }

        .badge.clean { background: var(--ok-bg); color: var(--ok); }
        .badge.dirty { background: var(--warn-bg); color: var(--warn); }
        .badge.cleaning { background: var(--work-bg); color: var(--work); }
        .badge.occupied { background: #ede9fe; color: #6d28d9; }
        .badge.blocked { background: var(--bad-bg); color: var(--bad); }

        .room-meta {
            display: grid;
            grid-template-columns: repeat(2, minmax(0, 1fr));
            gap: 8px;
            margin: 14px 0;
            color: #33445f;
        }

        .meta {
            min-height: 42px;
            padding: 8px 10px;
            border-radius: 8px;
            background: #f8fbff;
            border: 1px solid #edf2f8;
            font-size: 14px;
        }

        .order-items {
            margin: 0 0 14px;
            padding-left: 20px;
            color: #33445f;
        }

        .order-items li {
            margin-bottom: 6px;
        }

        .order-items span {
            display: block;
            color: var(--muted);
            font-size: 13px;
        }

        .actions {
            display: grid;
            grid-template-columns: repeat(3, minmax(0, 1fr));
            gap: 8px;
        }

        .actions button {
            min-height: 44px;
            font-size: 14px;
        }

        .payment-panel {
            margin: 12px 0;
            padding: 12px;
            border-radius: 10px;
            border: 1px solid var(--border);
            background: #f8fbff;
        }

        .payment-panel strong {
            display: block;
            margin-bottom: 8px;
        }

        .payment-grid {
            display: grid;
            grid-template-columns: minmax(0, 1fr) minmax(0, 1fr);
            gap: 8px;
            margin-bottom: 8px;
        }

        .payment-panel button {
            width: 100%;
        }

        .order-entry {
            display: grid;
            gap: 12px;
        }

        .order-panel {
            min-width: 0;
            padding: 14px;
            border: 1px solid var(--border);
            border-radius: 12px;
            background: #ffffff;
        }

        .order-panel h2,
        .menu-section h2 {
            margin: 0 0 10px;
            font-size: 18px;
        }

        .category-jump {
            position: sticky;
            top: 8px;
            z-index: 4;
            box-shadow: 0 10px 24px rgba(7, 23, 51, 0.08);
        }

        .category-chips {
            display: flex;
            gap: 8px;
            max-width: 100%;
            min-width: 0;
            overflow-x: auto;
            padding-bottom: 2px;
        }

        button.category-chip {
            display: inline-flex;
            align-items: center;
            justify-content: center;
            flex: 0 0 auto;
            min-height: 38px;
            border-radius: 999px;
            padding: 0 14px;
            color: #071733;
            background: #eaf1fb;
            white-space: nowrap;
        }

        button.category-chip.active {
            color: #ffffff;
            background: var(--primary);
        }

        .category-chip span {
            margin-left: 6px;
            font-size: 12px;
            opacity: 0.8;
        }

        .menu-section {
            display: grid;
            gap: 8px;
            scroll-margin-top: 96px;
        }

        .menu-card {
            display: grid;
            grid-template-columns: 1fr auto;
            gap: 10px;
            align-items: center;
            padding: 12px;
            border: 1px solid var(--border);
            border-radius: 10px;
            background: #ffffff;
        }

        .menu-card strong,
        .cart-item strong {
            display: block;
        }

        .menu-card span,
        .cart-item span {
            display: block;
            margin-top: 3px;
            color: var(--muted);
            font-size: 13px;
        }

        .menu-card button {
            min-width: 48px;
            padding: 0 12px;
        }

        .cart-list {
            display: grid;
            gap: 8px;
        }

        .cart-item {
            display: grid;
            gap: 8px;
            padding: 10px;
            border-radius: 10px;
            background: #f8fbff;
            border: 1px solid #edf2f8;
        }

        .cart-row {
            display: grid;
            grid-template-columns: 1fr auto;
            gap: 8px;
            align-items: center;
        }

        .quantity-row {
            display: grid;
            grid-template-columns: 44px 1fr 44px 44px;
            gap: 6px;
            align-items: center;
        }

        .quantity-row button {
            min-height: 38px;
            padding: 0;
        }

        .cart-total {
            margin-top: 10px;
            display: flex;
            justify-content: space-between;
            gap: 10px;
            font-weight: 900;
        }

        .manual-item {
            margin-top: 10px;
        }

        .empty,
        .message {
            padding: 18px;
            border-radius: 10px;
            background: #f8fbff;
            border: 1px solid var(--border);
            color: var(--muted);
        }

        .error {
            color: var(--bad);
            font-weight: 700;
        }

        .hidden {
            display: none !important;
        }

        @media (pointer: coarse), (max-width: 1100px) {
            html,
            body {
                overflow-x: hidden;
            }

            body {
                font-size: 18px;
                -webkit-text-size-adjust: 100%;
            }

            .app-shell {
                width: 100%;
                max-width: none;
                box-shadow: none;
            }

            header {
                padding: 18px 18px 16px;
            }

            h1 {
                font-size: clamp(28px, 5vw, 42px);
            }

            .subtitle,
            .hint,
            .menu-card span,
            .cart-item span {
                font-size: 16px;
            }

            .online {
                min-height: 38px;
                padding: 0 12px;
                font-size: 15px;
            }

            main {
                padding: 16px;
            }

            .panel,
            .order-panel,
            .room-card {
                padding: 18px;
                border-radius: 14px;
            }

            .grid,
            .payment-grid,
            .cart-row {
                grid-template-columns: 1fr;
                gap: 14px;
            }

            input,
            select,
            textarea,
            button {
                min-height: 56px;
                font-size: 18px;
            }

            .tabs {
                gap: 10px;
                padding-bottom: 14px;
            }

            .tab {
                min-height: 46px;
                padding: 0 18px;
                font-size: 17px;
            }

            .summary {
                grid-template-columns: repeat(3, minmax(0, 1fr));
                gap: 10px;
            }

            .metric {
                padding: 14px;
            }

            .metric strong {
                font-size: 30px;
            }

            .metric span {
                font-size: 14px;
            }

            .order-entry {
                gap: 14px;
            }

            .order-panel h2,
            .menu-section h2 {
                font-size: 22px;
            }

            .category-jump {
                top: 0;
                padding: 16px;
            }

            .category-chips {
                display: grid;
                grid-template-columns: repeat(auto-fit, minmax(142px, 1fr));
                gap: 10px;
                overflow-x: visible;
                padding-bottom: 0;
            }

            button.category-chip {
                width: 100%;
                justify-content: center;
                min-height: 50px;
                padding: 0 18px;
                font-size: 17px;
            }

            .category-chip span {
                font-size: 14px;
            }

            .menu-section {
                gap: 10px;
                scroll-margin-top: 114px;
            }

            .menu-card {
                min-height: 82px;
                grid-template-columns: minmax(0, 1fr) 62px;
                gap: 12px;
                padding: 16px;
            }

            .menu-card strong,
            .cart-item strong {
                font-size: 18px;
            }

            .menu-card button {
                min-width: 60px;
                min-height: 60px;
                padding: 0;
                font-size: 24px;
            }

            .quantity-row {
                grid-template-columns: 56px 1fr 56px 56px;
            }

            .quantity-row button {
                min-height: 48px;
            }
        }

        @media (max-width: 640px) {
            .grid,
            .summary,
            .room-meta,
            .actions,
            .payment-grid,
            .cart-row,
            .quantity-row {
                grid-template-columns: 1fr;
            }

            header .topline {
                align-items: flex-start;
                flex-direction: column;
            }

            main {
                padding: 14px;
            }
        }
    </style>
</head>
<body>
    <div class="app-shell">
        <header>
            <div class="topline">
                <div>
                    <h1 id="mobileTitle">RoomPilot Mobil</h1>
                    <div id="mobileSubtitle" class="subtitle">Arbeitsbereiche direkt vom Smartphone aktualisieren</div>
                </div>
                <div class="online"><span class="dot"></span> WLAN verbunden</div>
            </div>
        </header>

        <main>
            <section id="authView" class="panel">
                <p id="authIntro">Dieses Gerät wird einmalig per Pairing-Code aus RoomPilot gekoppelt. Danach meldet sich der Benutzer alle 24 Stunden neu an.</p>
                <div id="pairPanel" class="grid">
                    <label>
                        <span class="label">Gerätename</span>
                        <input id="pairDeviceName" autocomplete="off" value="Housekeeping Smartphone">
                    </label>
                    <label>
                        <span class="label">Pairing-Code</span>
                        <input id="pairCode" autocomplete="one-time-code" inputmode="text" placeholder="Code aus Einstellungen">
                    </label>
                    <button id="pairButton" class="full">Gerät koppeln</button>
                </div>
                <p id="pairedHint" class="hint hidden">Dieses Gerät ist gekoppelt. Bitte mit einem Benutzerkonto anmelden. Die Anmeldung ist 24 Stunden gültig.</p>
                <div id="loginPanel" class="grid">
                    <label>
                        <span class="label">Benutzername</span>
                        <input id="username" autocomplete="username">
                    </label>
                    <label>
                        <span class="label">Passwort</span>
                        <input id="password" type="password" autocomplete="current-password">
                    </label>
                    <button id="loginButton" class="secondary full">Mit Benutzerkonto anmelden</button>
                </div>
                <button id="resetPairingButton" class="secondary full hidden" style="margin-top: 12px;">Gerätekopplung zurücksetzen</button>
                <p id="authMessage" class="message hidden"></p>
            </section>

            <section id="workView" class="hidden">
                <div class="panel">
                    <div class="grid">
                        <button id="refreshButton">Aktualisieren</button>
                        <button id="logoutButton" class="secondary">Abmelden</button>
                    </div>
                    <p id="syncMessage" class="hint" style="margin-top: 12px;">Noch nicht aktualisiert.</p>
                </div>

                <div class="summary" id="summary"></div>
                <div class="tabs hidden" id="moduleTabs"></div>
                <div class="tabs" id="filters"></div>
                <div id="roomList" class="room-list"></div>
            </section>
        </main>
    </div>

        <script>
            const API_BASE = "{{BasePath}}";
        const DEVICE_TOKEN_KEY = "roompilot.mobile.deviceToken";
        const SESSION_TOKEN_KEY = "roompilot.mobile.sessionToken";
        const SESSION_EXPIRES_KEY = "roompilot.mobile.sessionExpiresAt";
        let deviceToken = localStorage.getItem(DEVICE_TOKEN_KEY) || "";
        let sessionToken = localStorage.getItem(SESSION_TOKEN_KEY) || "";
        let sessionExpiresAt = localStorage.getItem(SESSION_EXPIRES_KEY) || "";
        let rooms = [];
        let orders = [];
        let bookings = [];
        let orderContext = null;
        let orderCart = [];
        let orderCartType = "";
        let dashboardMetrics = null;
        let profile = null;
        let currentModule = "";
        let activeFilter = "open";
        let activeOrderFilter = "open";
        let activeFrontDeskFilter = "today";

        const statusMap = {
            CleanAvailable: { label: "Frei / sauber", cls: "clean" },
            DirtyAvailable: { label: "Reinigung nötig", cls: "dirty" },
            Cleaning: { label: "In Reinigung", cls: "cleaning" },
            Occupied: { label: "Belegt", cls: "occupied" },
            OccupiedDirty: { label: "Belegt / Reinigung nötig", cls: "dirty" },
            OccupiedCleaning: { label: "Belegt / in Reinigung", cls: "cleaning" },
            Blocked: { label: "Gesperrt", cls: "blocked" },
            Defective: { label: "Defekt", cls: "blocked" }
        };

        const filters = [
            { key: "open", label: "Offen" },
            { key: "all", label: "Alle" },
            { key: "DirtyAvailable", label: "Reinigung nötig" },
            { key: "OccupiedDirty", label: "Belegt / Reinigung nötig" },
            { key: "Cleaning", label: "In Reinigung" },
            { key: "CleanAvailable", label: "Sauber" },
            { key: "Occupied", label: "Belegt" }
        ];

        const orderFilters = [
            { key: "open", label: "Offen" },
            { key: "all", label: "Alle" },
            { key: "New", label: "Neu" },
            { key: "InPreparation", label: "In Zubereitung" },
            { key: "Ready", label: "Fertig" },
            { key: "Delivered", label: "Geliefert" }
        ];

        const frontDeskFilters = [
            { key: "today", label: "Heute" },
            { key: "arrivals", label: "Anreisen" },
            { key: "departures", label: "Abreisen" },
            { key: "inhouse", label: "Im Haus" },
            { key: "balance", label: "Offene Salden" },
            { key: "all", label: "Alle" }
        ];

        const frontDeskPermissionKeys = ["Dashboard", "Calendar", "Bookings", "Guests", "CheckInOut", "Services", "Payments", "Invoices"];
        const paymentMethods = [
            { value: "Cash", label: "Bar" },
            { value: "DebitCard", label: "EC-Karte" },
            { value: "CreditCard", label: "Kreditkarte" },
            { value: "BankTransfer", label: "Ueberweisung" },
            { value: "Voucher", label: "Gutschein" },
            { value: "Other", label: "Sonstige" }
        ];

        const moduleDefinitions = [
            { key: "FrontDesk", label: "Rezeption", title: "RoomPilot Rezeption", subtitle: "Anreisen, Abreisen und offene Aufenthalte im Blick", permissions: frontDeskPermissionKeys },
            { key: "Housekeeping", label: "Housekeeping", title: "RoomPilot Housekeeping", subtitle: "Zimmerstatus direkt vom Smartphone aktualisieren", permissions: ["Housekeeping"] },
            { key: "KitchenOrders", label: "Küche / Bar", title: "RoomPilot Küche / Bar", subtitle: "Bestellungen vorbereiten und Status aktualisieren", permissions: ["KitchenOrders"] },
            { key: "RestaurantOrders", label: "Tischbestellungen", title: "RoomPilot Kellner", subtitle: "Tisch wählen, Speisekarte erfassen und an Küche/Bar senden", permissions: ["RestaurantOrders"] },
            { key: "RoomService", label: "Zimmerbestellungen", title: "RoomPilot Zimmerservice", subtitle: "Zimmer wählen, Speisekarte erfassen und Bestellung senden", permissions: ["RoomService"] }
        ];

        const authView = document.getElementById("authView");
        const workView = document.getElementById("workView");
        const roomList = document.getElementById("roomList");
        const summary = document.getElementById("summary");
        const syncMessage = document.getElementById("syncMessage");
        const authMessage = document.getElementById("authMessage");

        document.getElementById("pairButton").addEventListener("click", pairDevice);
        document.getElementById("loginButton").addEventListener("click", login);
        document.getElementById("refreshButton").addEventListener("click", () => loadCurrentModule());
        document.getElementById("logoutButton").addEventListener("click", () => logout());
        document.getElementById("resetPairingButton").addEventListener("click", resetPairing);

        refreshAuthView();
        if (hasValidSession()) {
            restoreSession();
        }
        else {
            clearSession();
        }

        setInterval(() => {
            if (hasValidSession() && !workView.classList.contains("hidden")) {
                loadCurrentModule(true);
            }
            else if (!workView.classList.contains("hidden")) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
            }
        }, 30000);

        async function pairDevice() {
            const deviceName = document.getElementById("pairDeviceName").value.trim() || "Housekeeping Smartphone";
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
            showAuthMessage("Gerät gekoppelt. Bitte jetzt mit Benutzername und Passwort anmelden.", false);
        }

        async function login() {
            if (!deviceToken) {
                showAuthMessage("Bitte dieses Gerät zuerst mit dem Pairing-Code koppeln.", true);
                return;
            }

            const username = document.getElementById("username").value.trim();
            const password = document.getElementById("password").value;
            if (!username || !password) {
                showAuthMessage("Bitte Benutzername und Passwort eingeben.", true);
                return;
            }

            const result = await postJson("/login", { username, password, deviceToken, deviceName: "Housekeeping Browser" }, false);
            if (!result.ok) {
                showAuthMessage("Anmeldung fehlgeschlagen oder keine Berechtigung.", true);
                return;
            }

            sessionToken = result.data.token;
            sessionExpiresAt = result.data.expiresAt;
            localStorage.setItem(SESSION_TOKEN_KEY, sessionToken);
            localStorage.setItem(SESSION_EXPIRES_KEY, sessionExpiresAt);
            profile = result.data;
            showWork();
            initializeModules();
            if (currentModule) {
                await loadCurrentModule();
            }
        }

        async function restoreSession() {
            const result = await getJson("/me");
            if (!result.ok) {
                clearSession();
                refreshAuthView();
                return;
            }

            profile = result.data;
            showWork();
            initializeModules();
            if (currentModule) {
                await loadCurrentModule();
            }
        }

        async function loadCurrentModule(silent = false) {
            if (currentModule === "FrontDesk") {
                await loadFrontDesk(silent);
                return;
            }

            if (currentModule === "RestaurantOrders" || currentModule === "RoomService") {
                await loadOrderEntry(silent);
                return;
            }

            if (currentModule === "KitchenOrders") {
                await loadOrders(silent);
                return;
            }

            await loadRooms(silent);
        }

        async function loadRooms(silent = false) {
            if (!silent) {
                syncMessage.textContent = "Zimmer werden geladen ...";
            }

            const result = await getJson("/housekeeping/rooms");
            if (result.status === 401) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!result.ok) {
                syncMessage.innerHTML = "<span class='error'>Zimmer konnten nicht geladen werden.</span>";
                return;
            }

            rooms = result.data;
            renderSummary();
            renderRooms();
            syncMessage.textContent = "Aktualisiert: " + new Date().toLocaleTimeString("de-DE", { hour: "2-digit", minute: "2-digit" });
        }

        async function loadOrders(silent = false) {
            if (!silent) {
                syncMessage.textContent = "Bestellungen werden geladen ...";
            }

            const restaurantResult = await getJson("/restaurant/orders?type=Restaurant");
            const roomServiceResult = await getJson("/restaurant/orders?type=RoomService");
            if (restaurantResult.status === 401 || roomServiceResult.status === 401) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!restaurantResult.ok && !roomServiceResult.ok) {
                syncMessage.innerHTML = "<span class='error'>Bestellungen konnten nicht geladen werden.</span>";
                return;
            }

            orders = [
                ...(restaurantResult.ok ? restaurantResult.data : []),
                ...(roomServiceResult.ok ? roomServiceResult.data : [])
            ].sort((a, b) => new Date(b.createdAt || 0) - new Date(a.createdAt || 0));
            renderOrderSummary();
            renderOrders();
            syncMessage.textContent = "Aktualisiert: " + new Date().toLocaleTimeString("de-DE", { hour: "2-digit", minute: "2-digit" });
        }

        async function loadOrderEntry(silent = false) {
            const type = getOrderType();
            if (!silent) {
                syncMessage.textContent = "Speisekarte wird geladen ...";
            }

            const result = await getJson(`/restaurant/order-context?type=${type}`);
            if (result.status === 401) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!result.ok) {
                syncMessage.innerHTML = "<span class='error'>Speisekarte konnte nicht geladen werden.</span>";
                return;
            }

            // The form of the same order type keeps what was typed, as the cart does.
            const typed = orderCartType === type ? readTypedInput(roomList) : { values: [], focusedId: "" };
            if (orderCartType !== type) {
                orderCart = [];
                orderCartType = type;
            }

            orderContext = result.data;
            renderOrderEntrySummary();
            renderOrderEntry();
            restoreTypedInput(typed);
            syncMessage.textContent = "Bereit: " + new Date().toLocaleTimeString("de-DE", { hour: "2-digit", minute: "2-digit" });
        }

        async function loadFrontDesk(silent = false) {
            if (!silent) {
                syncMessage.textContent = "Rezeption wird geladen ...";
            }

            const canReadBookings = hasPermission("Bookings") || hasPermission("CheckInOut");
            const canReadDashboard = hasPermission("Dashboard");
            dashboardMetrics = null;
            bookings = [];

            if (canReadDashboard) {
                const dashboardResult = await getJson("/dashboard");
                if (dashboardResult.status === 401) {
                    logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                    return;
                }

                if (dashboardResult.ok) {
                    dashboardMetrics = dashboardResult.data;
                }
            }

            if (canReadBookings) {
                const bookingResult = await getJson("/bookings");
                if (bookingResult.status === 401) {
                    logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                    return;
                }

                if (!bookingResult.ok) {
                    syncMessage.innerHTML = "<span class='error'>Rezeptionsdaten konnten nicht geladen werden.</span>";
                    return;
                }

                bookings = bookingResult.data;
            }

            const typed = readTypedInput(roomList);
            renderFrontDeskSummary();
            renderFrontDeskBookings();
            restoreTypedInput(typed);
            syncMessage.textContent = "Aktualisiert: " + new Date().toLocaleTimeString("de-DE", { hour: "2-digit", minute: "2-digit" });
        }

        async function setStatus(roomId, status) {
            const note = status === "Cleaning" || status === "OccupiedCleaning"
                ? "Reinigung per Smartphone gestartet"
                : status === "CleanAvailable" || status === "Occupied"
                    ? "Zimmer per Smartphone als sauber gemeldet"
                    : "Status per Smartphone aktualisiert";

            const room = rooms.find(item => item.roomId === roomId);
            const previousStatus = room?.status;
            const previousStatusText = room?.statusText;
            if (room) {
                room.status = status;
                room.statusText = statusMap[status]?.label || status;
                renderSummary();
                renderRooms();
                syncMessage.textContent = status === "Cleaning" || status === "OccupiedCleaning"
                    ? "Reinigung gestartet ..."
                    : "Status wird gespeichert ...";
            }

            const result = await postJson(`/housekeeping/rooms/${roomId}/status`, { status, note }, true);
            if (!result.ok) {
                if (room) {
                    room.status = previousStatus;
                    room.statusText = previousStatusText;
                    renderSummary();
                    renderRooms();
                }

                syncMessage.innerHTML = "<span class='error'>Status konnte nicht gespeichert werden.</span>";
                return;
            }

            await loadRooms(true);
        }

        async function setOrderStatus(orderId, status) {
            const order = orders.find(item => item.id === orderId);
            const previousStatus = order?.status;
            const previousStatusText = order?.statusText;
            if (order) {
                order.status = status;
                order.statusText = orderStatusText(status);
                renderOrderSummary();
                renderOrders();
                syncMessage.textContent = "Status wird gespeichert ...";
            }

            const result = await postJson(`/restaurant/orders/${orderId}/status`, { status, note: "Status per RoomPilot Mobil aktualisiert" }, true);
            if (!result.ok) {
                if (order) {
                    order.status = previousStatus;
                    order.statusText = previousStatusText;
                    renderOrderSummary();
                    renderOrders();
                }

                syncMessage.innerHTML = "<span class='error'>Bestellstatus konnte nicht gespeichert werden.</span>";
                return;
            }

            await loadOrders(true);
        }

        async function setBookingStatus(bookingId, action) {
            const result = await postJson(`/bookings/${bookingId}/${action}`, {}, true);
            if (!result.ok) {
                syncMessage.innerHTML = "<span class='error'>Der Aufenthaltsstatus konnte nicht gespeichert werden.</span>";
                return;
            }

            await loadFrontDesk(true);
        }

        async function addFrontDeskPayment(bookingId, button) {
            const amountField = document.getElementById(`mobilePaymentAmount-${bookingId}`);
            const amount = parseMoneyInput(amountField?.value);
            if (!Number.isFinite(amount) || amount <= 0) {
                syncMessage.innerHTML = "<span class='error'>Bitte einen gueltigen Zahlungsbetrag eingeben.</span>";
                amountField?.focus();
                return;
            }

            const payload = {
                bookingId,
                amount,
                paymentMethod: document.getElementById(`mobilePaymentMethod-${bookingId}`)?.value || "Cash",
                paymentDate: todayInputValue(),
                reference: "Rezeption mobil",
                notes: ""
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

            const index = bookings.findIndex(item => item.id === result.data.booking.id);
            if (index >= 0) {
                bookings[index] = result.data.booking;
            }

            renderFrontDeskSummary();
            renderFrontDeskBookings();
            syncMessage.textContent = "Zahlung gebucht: " + formatMoney(amount);
        }

        function getOrderType() {
            return currentModule === "RoomService" ? "RoomService" : "Restaurant";
        }

        function renderOrderEntrySummary() {
            const menuCount = (orderContext?.menuItems || []).length;
            const total = orderCart.reduce((sum, item) => sum + item.quantity * item.unitPrice, 0);
            summary.innerHTML = `
                <div class="metric"><strong>${menuCount}</strong><span>Artikel</span></div>
                <div class="metric"><strong>${orderCart.length}</strong><span>Positionen</span></div>
                <div class="metric"><strong>${formatMoney(total)}</strong><span>Bestellsumme</span></div>
            `;
        }

        function renderOrderEntry() {
            const type = getOrderType();
            const isRoomService = type === "RoomService";
            const menuItems = orderContext?.menuItems || [];
            const roomsForOptions = orderContext?.rooms || [];
            const billableBookings = orderContext?.billableBookings || [];
            const settlementOptions = (orderContext?.settlementOptions || []).filter(option =>
                option.value === "DirectPayment" || option.value === "RoomCharge");
            const bookingOptions = billableBookings.map(booking => (
                `<option value="${booking.id}">Zimmer ${escapeHtml(booking.roomNumber || "-")} - ${escapeHtml(booking.guestName || "-")} (${escapeHtml(booking.bookingNumber || "")})</option>`
            )).join("");
            const roomOptions = roomsForOptions.map(room => (
                `<option value="${room.id}">Zimmer ${escapeHtml(room.roomNumber || "-")}</option>`
            )).join("");
            const targetFields = isRoomService ? `
                <label>
                    <span class="label">Zimmer</span>
                    <select id="orderRoomId">
                        <option value="">Zimmer waehlen</option>
                        ${roomOptions}
                    </select>
                </label>
                <label>
                    <span class="label">Aktiver Gast / Zimmerrechnung</span>
                    <select id="orderBookingId">
                        <option value="">Kein Gast gewaehlt</option>
                        ${bookingOptions}
                    </select>
                </label>
            ` : `
                <label>
                    <span class="label">Tisch</span>
                    <input id="orderTableNumber" autocomplete="off" placeholder="z.B. Tisch 12">
                </label>
                <label>
                    <span class="label">Zimmerrechnung</span>
                    <select id="orderBookingId">
                        <option value="">Keine Zimmerrechnung</option>
                        ${bookingOptions}
                    </select>
                </label>
            `;
            const settlementDefault = isRoomService ? "RoomCharge" : "DirectPayment";
            const settlementSelect = `
                <label>
                    <span class="label">Abrechnung</span>
                    <select id="orderSettlement">
                        ${settlementOptions.map(option => `<option value="${option.value}" ${option.value === settlementDefault ? "selected" : ""}>${escapeHtml(option.text || option.value)}</option>`).join("")}
                    </select>
                </label>
            `;
            const menuGroups = getMenuGroups(menuItems);
            const categoryQuickSelect = buildCategoryQuickSelect(menuGroups);
            const menuSections = buildMenuSections(menuGroups);

            roomList.innerHTML = `
                <div class="order-entry">
                    <section class="order-panel">
                        <h2>${isRoomService ? "Zimmerbestellung" : "Tischbestellung"}</h2>
                        <div class="grid">
                            ${targetFields}
                            ${settlementSelect}
                            <label>
                                <span class="label">Hinweise zur Bestellung</span>
                                <input id="orderNotes" autocomplete="off" placeholder="z.B. eilig, Gast hat Allergie">
                            </label>
                        </div>
                    </section>

                    ${categoryQuickSelect}

                    <section class="order-panel">
                        <h2>Warenkorb</h2>
                        <div id="orderCart"></div>
                        <div class="manual-item grid">
                            <label>
                                <span class="label">Sonderwunsch / freie Position</span>
                                <input id="manualItemName" autocomplete="off" placeholder="Nicht auf der Speisekarte">
                            </label>
                            <label>
                                <span class="label">Menge</span>
                                <input id="manualItemQuantity" inputmode="decimal" value="1">
                            </label>
                            <label>
                                <span class="label">Preis</span>
                                <input id="manualItemPrice" inputmode="decimal" value="0,00">
                            </label>
                            <label>
                                <span class="label">Sonderwunsch</span>
                                <input id="manualItemNotes" autocomplete="off" placeholder="z.B. ohne Zwiebeln">
                            </label>
                            <button class="secondary full" onclick="addManualItemToCart()">Freie Position hinzufuegen</button>
                        </div>
                    </section>

                    ${menuSections}
                </div>
            `;

            renderOrderCart();
        }

        function getMenuGroups(menuItems) {
            const groups = new Map();
            menuItems.forEach(item => {
                const category = item.categoryText || item.category || "Sonstige";
                if (!groups.has(category)) groups.set(category, []);
                groups.get(category).push(item);
            });

            return [...groups.entries()].map(([category, items], index) => ({
                id: `menu-category-${index}`,
                category,
                items
            }));
        }

        function buildCategoryQuickSelect(menuGroups) {
            if (menuGroups.length <= 1) {
                return "";
            }

            const totalCount = menuGroups.reduce((sum, group) => sum + group.items.length, 0);
            return `
                <section class="order-panel category-jump">
                    <h2>Kategorien</h2>
                    <div class="category-chips">
                        <button class="category-chip active" data-category-filter="all" onclick="selectMenuCategory('all')">Alle <span>${totalCount}</span></button>
                        ${menuGroups.map(group => `
                            <button class="category-chip" data-category-filter="${group.id}" onclick="selectMenuCategory('${group.id}')">${escapeHtml(group.category)} <span>${group.items.length}</span></button>
                        `).join("")}
                    </div>
                </section>
            `;
        }

        function buildMenuSections(menuGroups) {
            if (menuGroups.length === 0) {
                return `<div class="empty">Keine aktiven Speisekartenartikel vorhanden.</div>`;
            }

            return menuGroups.map(group => `
                <section class="menu-section" id="${group.id}" data-category-id="${group.id}">
                    <h2>${escapeHtml(group.category)}</h2>
                    ${group.items.map(item => `
                        <div class="menu-card">
                            <div>
                                <strong>${escapeHtml(item.name)}</strong>
                                <span>${escapeHtml(item.description || "")}</span>
                                <span>${formatMoney(item.price || 0)}</span>
                            </div>
                            <button onclick="addMenuItemToCart(${item.id})">+</button>
                        </div>
                    `).join("")}
                </section>
            `).join("");
        }

        function selectMenuCategory(categoryId) {
            document.querySelectorAll(".category-chip").forEach(button => {
                button.classList.toggle("active", button.dataset.categoryFilter === categoryId);
            });

            document.querySelectorAll(".menu-section").forEach(section => {
                const shouldShow = categoryId === "all" || section.dataset.categoryId === categoryId;
                section.classList.toggle("hidden", !shouldShow);
            });

            const target = categoryId === "all"
                ? document.querySelector(".menu-section")
                : document.getElementById(categoryId);
            target?.scrollIntoView({ behavior: "smooth", block: "start" });
        }

        function addMenuItemToCart(menuItemId) {
            const menuItem = (orderContext?.menuItems || []).find(item => item.id === menuItemId);
            if (!menuItem) return;

            const existing = orderCart.find(item => item.menuItemId === menuItemId && !item.notes);
            if (existing) {
                existing.quantity += 1;
            } else {
                orderCart.push({
                    menuItemId: menuItem.id,
                    name: menuItem.name,
                    quantity: 1,
                    unitPrice: Number(menuItem.price || 0),
                    taxRate: Number(menuItem.taxRate || 19),
                    notes: ""
                });
            }

            renderOrderCart();
        }

        function addManualItemToCart() {
            const nameField = document.getElementById("manualItemName");
            const name = nameField?.value.trim() || "";
            if (!name) {
                syncMessage.innerHTML = "<span class='error'>Bitte den Sonderwunsch oder Artikelnamen eingeben.</span>";
                nameField?.focus();
                return;
            }

            const quantity = parseMoneyInput(document.getElementById("manualItemQuantity")?.value) || 1;
            const unitPrice = parseMoneyInput(document.getElementById("manualItemPrice")?.value) || 0;
            orderCart.push({
                menuItemId: null,
                name,
                quantity: Math.max(0.01, quantity),
                unitPrice: Math.max(0, unitPrice),
                taxRate: 19,
                notes: document.getElementById("manualItemNotes")?.value.trim() || ""
            });

            nameField.value = "";
            document.getElementById("manualItemQuantity").value = "1";
            document.getElementById("manualItemPrice").value = "0,00";
            document.getElementById("manualItemNotes").value = "";
            renderOrderCart();
        }

        function renderOrderCart() {
            const container = document.getElementById("orderCart");
            if (!container) return;

            if (orderCart.length === 0) {
                container.innerHTML = `<div class="empty">Noch keine Positionen ausgewaehlt.</div>`;
                renderOrderEntrySummary();
                return;
            }

            const total = orderCart.reduce((sum, item) => sum + item.quantity * item.unitPrice, 0);
            container.innerHTML = `
                <div class="cart-list">
                    ${orderCart.map((item, index) => `
                        <div class="cart-item">
                            <div class="cart-row">
                                <div>
                                    <strong>${escapeHtml(item.name)}</strong>
                                    <span>${formatAmountInput(item.quantity)} x ${formatMoney(item.unitPrice)} = ${formatMoney(item.quantity * item.unitPrice)}</span>
                                </div>
                                <button class="secondary" onclick="removeOrderCartItem(${index})">Entfernen</button>
                            </div>
                            <div class="quantity-row">
                                <button class="secondary" onclick="changeOrderCartQuantity(${index}, -1)">-</button>
                                <input inputmode="decimal" value="${formatAmountInput(item.quantity)}" onchange="setOrderCartQuantity(${index}, this.value)">
                                <button class="secondary" onclick="changeOrderCartQuantity(${index}, 1)">+</button>
                                <button class="secondary" onclick="changeOrderCartQuantity(${index}, 0.5)">+0,5</button>
                            </div>
                            <input value="${escapeHtml(item.notes || "")}" oninput="setOrderCartNotes(${index}, this.value)" placeholder="Sonderwunsch zur Position">
                        </div>
                    `).join("")}
                </div>
                <div class="cart-total"><span>Summe</span><span>${formatMoney(total)}</span></div>
                <button style="margin-top: 10px;" onclick="submitOrder(this)">Bestellung senden</button>
            `;
            renderOrderEntrySummary();
        }

        function changeOrderCartQuantity(index, delta) {
            const item = orderCart[index];
            if (!item) return;
            item.quantity = Math.max(0.01, item.quantity + delta);
            renderOrderCart();
        }

        function setOrderCartQuantity(index, value) {
            const item = orderCart[index];
            if (!item) return;
            const quantity = parseMoneyInput(value);
            item.quantity = Number.isFinite(quantity) && quantity > 0 ? quantity : 1;
            renderOrderCart();
        }

        function setOrderCartNotes(index, value) {
            if (orderCart[index]) {
                orderCart[index].notes = value;
            }
        }

        function removeOrderCartItem(index) {
            orderCart.splice(index, 1);
            renderOrderCart();
        }

        async function submitOrder(button) {
            const type = getOrderType();
            const isRoomService = type === "RoomService";
            const settlementType = document.getElementById("orderSettlement")?.value || (isRoomService ? "RoomCharge" : "DirectPayment");
            const bookingId = Number(document.getElementById("orderBookingId")?.value || 0);
            const booking = (orderContext?.billableBookings || []).find(item => item.id === bookingId);
            const tableNumber = document.getElementById("orderTableNumber")?.value.trim() || "";
            let roomId = Number(document.getElementById("orderRoomId")?.value || 0);
            if (booking?.roomId) {
                roomId = booking.roomId;
            }

            if (!isRoomService && !tableNumber) {
                syncMessage.innerHTML = "<span class='error'>Bitte einen Tisch auswaehlen oder eintragen.</span>";
                document.getElementById("orderTableNumber")?.focus();
                return;
            }

            if (isRoomService && !roomId) {
                syncMessage.innerHTML = "<span class='error'>Bitte ein Zimmer auswaehlen.</span>";
                document.getElementById("orderRoomId")?.focus();
                return;
            }

            if (settlementType === "RoomCharge" && !bookingId) {
                syncMessage.innerHTML = "<span class='error'>Fuer die Zimmerrechnung bitte den aktiven Gast auswaehlen.</span>";
                document.getElementById("orderBookingId")?.focus();
                return;
            }

            if (orderCart.length === 0) {
                syncMessage.innerHTML = "<span class='error'>Bitte mindestens eine Position aus der Speisekarte auswaehlen.</span>";
                return;
            }

            const payload = {
                orderType: type,
                settlementType,
                tableNumber: isRoomService ? "" : tableNumber,
                roomId: roomId || null,
                bookingId: bookingId || null,
                guestName: booking?.guestName || "",
                notes: document.getElementById("orderNotes")?.value.trim() || "",
                items: orderCart.map(item => ({
                    menuItemId: item.menuItemId,
                    name: item.menuItemId ? null : item.name,
                    quantity: item.quantity,
                    unitPrice: item.menuItemId ? null : item.unitPrice,
                    taxRate: item.taxRate,
                    notes: item.notes || ""
                }))
            };

            if (button) button.disabled = true;
            const result = await postJson("/restaurant/orders", payload, true);
            if (button) button.disabled = false;

            if (result.status === 401) {
                logout("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
                return;
            }

            if (!result.ok) {
                syncMessage.innerHTML = "<span class='error'>Die Bestellung konnte nicht gespeichert werden.</span>";
                return;
            }

            orderCart = [];
            renderOrderEntry();
            syncMessage.textContent = "Bestellung " + (result.data?.orderNumber || "") + " wurde gesendet.";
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

        function showWork() {
            authView.classList.add("hidden");
            workView.classList.remove("hidden");
            showAuthMessage("", false);
        }

        function logout(message = "") {
            clearSession();
            profile = null;
            currentModule = "";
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
            showAuthMessage("Die Gerätekopplung wurde lokal entfernt. Bitte erneut koppeln.", false);
        }

        function clearSession() {
            sessionToken = "";
            sessionExpiresAt = "";
            localStorage.removeItem(SESSION_TOKEN_KEY);
            localStorage.removeItem(SESSION_EXPIRES_KEY);
        }

        function hasValidSession() {
            if (!sessionToken || !sessionExpiresAt) {
                return false;
            }

            return new Date(sessionExpiresAt).getTime() > Date.now();
        }

        function refreshAuthView() {
            const paired = Boolean(deviceToken);
            document.getElementById("pairPanel").classList.toggle("hidden", paired);
            document.getElementById("pairedHint").classList.toggle("hidden", !paired);
            document.getElementById("resetPairingButton").classList.toggle("hidden", !paired);
            document.getElementById("loginButton").disabled = !paired;
            document.getElementById("authIntro").textContent = paired
                ? "Dieses Gerät ist gekoppelt. Die Benutzeranmeldung ist aus Sicherheitsgründen 24 Stunden gültig."
                : "Dieses Gerät wird einmalig per Pairing-Code aus RoomPilot gekoppelt. Danach meldet sich der Benutzer alle 24 Stunden neu an.";
        }

        function initializeModules() {
            const modules = getAllowedModules();
            if (modules.length === 0) {
                syncMessage.innerHTML = "<span class='error'>Für diesen Benutzer ist kein mobiler Arbeitsbereich freigegeben.</span>";
                document.getElementById("moduleTabs").classList.add("hidden");
                document.getElementById("filters").innerHTML = "";
                summary.innerHTML = "";
                roomList.innerHTML = "";
                return;
            }

            currentModule = modules.some(module => module.key === currentModule)
                ? currentModule
                : modules[0]?.key || "Housekeeping";
            renderModuleTabs(modules);
            updateModuleHeader();
            renderFilters();
        }

        function getAllowedModules() {
            const fixedRole = getFixedRoleKey();
            if (fixedRole === "reception") {
                return moduleDefinitions.filter(module => module.key === "FrontDesk" && hasAnyPermission(module.permissions));
            }

            if (fixedRole === "waiter") {
                return moduleDefinitions.filter(module =>
                    (module.key === "RestaurantOrders" || module.key === "RoomService") &&
                    hasAnyPermission(module.permissions));
            }

            if (fixedRole === "kitchen") {
                return moduleDefinitions.filter(module => module.key === "KitchenOrders" && hasAnyPermission(module.permissions));
            }

            if (fixedRole === "cleaning") {
                return moduleDefinitions.filter(module => module.key === "Housekeeping" && hasAnyPermission(module.permissions));
            }

            return moduleDefinitions.filter(module => hasAnyPermission(module.permissions || [module.key]));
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

        function renderModuleTabs(modules) {
            const container = document.getElementById("moduleTabs");
            container.classList.toggle("hidden", modules.length <= 1);
            container.innerHTML = modules.map(module => (
                `<button class="tab ${module.key === currentModule ? "active" : ""}" data-module="${module.key}">${module.label}</button>`
            )).join("");

            container.querySelectorAll("button").forEach(button => {
                button.addEventListener("click", async () => {
                    currentModule = button.dataset.module;
                    activeFilter = "open";
                    activeOrderFilter = "open";
                    activeFrontDeskFilter = "today";
                    orderContext = null;
                    orderCart = [];
                    orderCartType = "";
                    renderModuleTabs(getAllowedModules());
                    updateModuleHeader();
                    renderFilters();
                    await loadCurrentModule();
                });
            });
        }

        function updateModuleHeader() {
            const module = moduleDefinitions.find(item => item.key === currentModule) || moduleDefinitions[0];
            document.getElementById("mobileTitle").textContent = module.title;
            document.getElementById("mobileSubtitle").textContent = module.subtitle;
        }

        function renderFilters() {
            const container = document.getElementById("filters");
            if (currentModule === "RestaurantOrders" || currentModule === "RoomService") {
                container.innerHTML = "";
                return;
            }

            const source = currentModule === "FrontDesk"
                ? frontDeskFilters
                : currentModule === "Housekeeping"
                    ? filters
                    : orderFilters;
            const active = currentModule === "FrontDesk"
                ? activeFrontDeskFilter
                : currentModule === "Housekeeping"
                    ? activeFilter
                    : activeOrderFilter;
            container.innerHTML = source.map(filter => (
                `<button class="tab ${filter.key === active ? "active" : ""}" data-filter="${filter.key}">${filter.label}</button>`
            )).join("");

            container.querySelectorAll("button").forEach(button => {
                button.addEventListener("click", () => {
                    if (currentModule === "FrontDesk") {
                        activeFrontDeskFilter = button.dataset.filter;
                    }
                    else if (currentModule === "Housekeeping") {
                        activeFilter = button.dataset.filter;
                    }
                    else {
                        activeOrderFilter = button.dataset.filter;
                    }

                    renderFilters();
                    if (currentModule === "FrontDesk") {
                        renderFrontDeskBookings();
                    }
                    else if (currentModule === "Housekeeping") {
                        renderRooms();
                    }
                    else if (currentModule === "KitchenOrders") {
                        renderOrders();
                    }
                });
            });
        }

        function renderSummary() {
            const open = rooms.filter(room => isOpenStatus(room.status)).length;
            const dirty = rooms.filter(room => room.status === "DirtyAvailable" || room.status === "OccupiedDirty").length;
            const clean = rooms.filter(room => room.status === "CleanAvailable" || room.status === "Occupied").length;
            summary.innerHTML = `
                <div class="metric"><strong>${open}</strong><span>Offen</span></div>
                <div class="metric"><strong>${dirty}</strong><span>Reinigung nötig</span></div>
                <div class="metric"><strong>${clean}</strong><span>Sauber</span></div>
            `;
        }

        function renderOrderSummary() {
            const open = orders.filter(order => isOpenOrderStatus(order.status)).length;
            const preparing = orders.filter(order => order.status === "InPreparation").length;
            const ready = orders.filter(order => order.status === "Ready").length;
            summary.innerHTML = `
                <div class="metric"><strong>${open}</strong><span>Offen</span></div>
                <div class="metric"><strong>${preparing}</strong><span>In Zubereitung</span></div>
                <div class="metric"><strong>${ready}</strong><span>Fertig</span></div>
            `;
        }

        function renderFrontDeskSummary() {
            const arrivals = bookings.filter(booking => sameDate(booking.checkinDate, new Date()) && booking.status === "Reserved").length;
            const departures = bookings.filter(booking => sameDate(booking.checkoutDate, new Date()) && booking.status === "CheckedIn").length;
            const inHouse = bookings.filter(booking => booking.status === "CheckedIn").length;
            const openBalance = bookings.filter(booking => Number(booking.balance || 0) > 0).length;
            summary.innerHTML = `
                <div class="metric"><strong>${arrivals}</strong><span>Anreisen heute</span></div>
                <div class="metric"><strong>${departures}</strong><span>Abreisen heute</span></div>
                <div class="metric"><strong>${inHouse}</strong><span>Im Haus</span></div>
                <div class="metric"><strong>${openBalance}</strong><span>Offene Salden</span></div>
            `;
        }

        function renderFrontDeskBookings() {
            if (!hasPermission("Bookings") && !hasPermission("CheckInOut")) {
                roomList.innerHTML = `<div class="empty">Fuer diese Rolle sind keine mobilen Buchungsdaten freigegeben.</div>`;
                return;
            }

            const visibleBookings = bookings.filter(booking => {
                if (activeFrontDeskFilter === "all") return booking.status !== "Cancelled" && booking.status !== "NoShow";
                if (activeFrontDeskFilter === "arrivals") return sameDate(booking.checkinDate, new Date()) && booking.status === "Reserved";
                if (activeFrontDeskFilter === "departures") return sameDate(booking.checkoutDate, new Date()) && booking.status === "CheckedIn";
                if (activeFrontDeskFilter === "inhouse") return booking.status === "CheckedIn";
                if (activeFrontDeskFilter === "balance") return Number(booking.balance || 0) > 0;
                return (sameDate(booking.checkinDate, new Date()) && booking.status === "Reserved") ||
                    (sameDate(booking.checkoutDate, new Date()) && booking.status === "CheckedIn") ||
                    booking.status === "CheckedIn";
            });

            if (visibleBookings.length === 0) {
                roomList.innerHTML = `<div class="empty">Keine Rezeptionsaufgaben in dieser Ansicht.</div>`;
                return;
            }

            const canCheckInOut = hasPermission("CheckInOut");
            const canAcceptPayments = hasPermission("Payments") || hasPermission("Invoices");
            roomList.innerHTML = visibleBookings.map(booking => {
                const statusClass = bookingStatusClass(booking.status);
                const balance = Math.max(Number(booking.balance || 0), 0);
                const balanceText = formatMoney(booking.balance || 0);
                const checkInButton = canCheckInOut && booking.status === "Reserved"
                    ? `<button onclick="setBookingStatus(${booking.id}, 'check-in')">Einchecken</button>`
                    : "";
                const checkOutButton = canCheckInOut && booking.status === "CheckedIn"
                    ? `<button onclick="setBookingStatus(${booking.id}, 'check-out')">Auschecken</button>`
                    : "";
                const actions = [checkInButton, checkOutButton].filter(Boolean).join("");
                const paymentPanel = canAcceptPayments && balance > 0 ? `
                    <div class="payment-panel">
                        <strong>Offene Rechnung bezahlen</strong>
                        <div class="payment-grid">
                            <input id="mobilePaymentAmount-${booking.id}" inputmode="decimal" value="${formatAmountInput(balance)}">
                            <select id="mobilePaymentMethod-${booking.id}">
                                ${paymentMethods.map(method => `<option value="${method.value}">${method.label}</option>`).join("")}
                            </select>
                        </div>
                        <button onclick="addFrontDeskPayment(${booking.id}, this)">Zahlung buchen</button>
                    </div>
                ` : "";

                return `
                    <article class="room-card">
                        <div class="room-head">
                            <div>
                                <div class="room-number">${escapeHtml(booking.bookingNumber)}</div>
                                <div class="room-type">Zimmer ${escapeHtml(booking.roomNumber || "-")} · ${escapeHtml(booking.guestName || "-")}</div>
                            </div>
                            <span class="badge ${statusClass}">${escapeHtml(booking.statusText || booking.status)}</span>
                        </div>
                        <div class="room-meta">
                            <div class="meta"><strong>Aufenthalt</strong><br>${formatDate(booking.checkinDate)} bis ${formatDate(booking.checkoutDate)}</div>
                            <div class="meta"><strong>Zahlung</strong><br>${escapeHtml(booking.paymentStatusText || "-")} · ${balanceText}</div>
                            <div class="meta"><strong>Gaeste</strong><br>${escapeHtml((booking.adults || 0) + " Erw. / " + (booking.children || 0) + " Kinder")}</div>
                            <div class="meta"><strong>Hinweise</strong><br>${escapeHtml(booking.notes || "Keine Hinweise")}</div>
                        </div>
                        ${paymentPanel}
                        ${actions ? `<div class="actions">${actions}</div>` : ""}
                    </article>
                `;
            }).join("");
        }

        function renderRooms() {
            const visibleRooms = rooms.filter(room => {
                if (activeFilter === "all") return true;
                if (activeFilter === "open") return isOpenStatus(room.status);
                if (activeFilter === "DirtyAvailable") return room.status === "DirtyAvailable" || room.status === "OccupiedDirty";
                if (activeFilter === "Cleaning") return room.status === "Cleaning" || room.status === "OccupiedCleaning";
                if (activeFilter === "Occupied") return room.status === "Occupied" || room.status === "OccupiedDirty" || room.status === "OccupiedCleaning";
                return room.status === activeFilter;
            });

            if (visibleRooms.length === 0) {
                roomList.innerHTML = `<div class="empty">Keine Zimmer in dieser Ansicht.</div>`;
                return;
            }

            roomList.innerHTML = visibleRooms.map(room => {
                const status = statusMap[room.status] || { label: room.statusText || room.status, cls: "blocked" };
                const startStatus = room.currentGuest ? "OccupiedCleaning" : "Cleaning";
                const openStatus = room.currentGuest ? "OccupiedDirty" : "DirtyAvailable";
                const doneStatus = room.currentGuest ? "Occupied" : "CleanAvailable";
                const startButton = room.status === "Cleaning" || room.status === "OccupiedCleaning"
                    ? `<button class="working" disabled>In Arbeit</button>`
                    : `<button onclick="setStatus(${room.roomId}, '${startStatus}')">Starten</button>`;
                const flags = [
                    room.arrivalToday ? "Anreise heute" : "",
                    room.departureToday ? "Abreise heute" : "",
                    room.currentGuest ? "Gast: " + room.currentGuest : ""
                ].filter(Boolean);

                return `
                    <article class="room-card">
                        <div class="room-head">
                            <div>
                                <div class="room-number">Zimmer ${escapeHtml(room.roomNumber)}</div>
                                <div class="room-type">${escapeHtml(room.roomType || "Zimmer")}</div>
                            </div>
                            <span class="badge ${status.cls}">${escapeHtml(room.statusText || status.label)}</span>
                        </div>
                        <div class="room-meta">
                            <div class="meta"><strong>Priorität</strong><br>${escapeHtml(room.priority || "Normal")}</div>
                            <div class="meta"><strong>Hinweise</strong><br>${flags.length ? escapeHtml(flags.join(" · ")) : "Keine Hinweise"}</div>
                        </div>
                        <div class="actions">
                            <button class="secondary" onclick="setStatus(${room.roomId}, '${openStatus}')">Offen</button>
                            ${startButton}
                            <button onclick="setStatus(${room.roomId}, '${doneStatus}')">Fertig</button>
                        </div>
                    </article>
                `;
            }).join("");
        }

        function renderOrders() {
            const visibleOrders = orders.filter(order => {
                if (activeOrderFilter === "all") return true;
                if (activeOrderFilter === "open") return isOpenOrderStatus(order.status);
                return order.status === activeOrderFilter;
            });

            if (visibleOrders.length === 0) {
                roomList.innerHTML = `<div class="empty">Keine Bestellungen in dieser Ansicht.</div>`;
                return;
            }

            roomList.innerHTML = visibleOrders.map(order => {
                const statusClass = orderStatusClass(order.status);
                const items = (order.items || []).map(item => `
                    <li>
                        <strong>${escapeHtml(item.quantity)} x ${escapeHtml(item.name)}</strong>
                        ${item.notes ? `<span>${escapeHtml(item.notes)}</span>` : ""}
                    </li>
                `).join("");
                const destinationLabel = currentModule === "RoomService" ? "Zimmer" : "Ziel";
                const preparationButton = order.status === "InPreparation"
                    ? `<button class="working" disabled>In Arbeit</button>`
                    : `<button onclick="setOrderStatus(${order.id}, 'InPreparation')">In Arbeit</button>`;
                const readyButton = order.status === "Ready"
                    ? `<button class="working" disabled>Fertig</button>`
                    : `<button onclick="setOrderStatus(${order.id}, 'Ready')">Fertig</button>`;
                const deliveredButton = order.status === "Delivered"
                    ? `<button class="secondary" disabled>Geliefert</button>`
                    : `<button onclick="setOrderStatus(${order.id}, 'Delivered')">Geliefert</button>`;

                return `
                    <article class="room-card">
                        <div class="room-head">
                            <div>
                                <div class="room-number">${escapeHtml(order.orderNumber)}</div>
                                <div class="room-type">${destinationLabel}: ${escapeHtml(order.destination || "-")}</div>
                            </div>
                            <span class="badge ${statusClass}">${escapeHtml(order.statusText || orderStatusText(order.status))}</span>
                        </div>
                        <div class="room-meta">
                            <div class="meta"><strong>Gast / Name</strong><br>${escapeHtml(order.guestName || "-")}</div>
                            <div class="meta"><strong>Hinweise</strong><br>${escapeHtml(order.notes || "Keine Hinweise")}</div>
                        </div>
                        <ul class="order-items">${items}</ul>
                        <div class="actions">
                            ${preparationButton}
                            ${readyButton}
                            ${deliveredButton}
                        </div>
                    </article>
                `;
            }).join("");
        }

        function isOpenStatus(status) {
            return status === "DirtyAvailable" ||
                status === "Cleaning" ||
                status === "OccupiedDirty" ||
                status === "OccupiedCleaning";
        }

        function isOpenOrderStatus(status) {
            return status === "New" || status === "InPreparation" || status === "Ready";
        }

        function orderStatusText(status) {
            if (status === "New") return "Neu";
            if (status === "InPreparation") return "In Zubereitung";
            if (status === "Ready") return "Fertig";
            if (status === "Delivered") return "Geliefert";
            if (status === "Cancelled") return "Storniert";
            return status;
        }

        function orderStatusClass(status) {
            if (status === "New") return "dirty";
            if (status === "InPreparation") return "cleaning";
            if (status === "Ready") return "clean";
            if (status === "Delivered") return "occupied";
            return "blocked";
        }

        function bookingStatusClass(status) {
            if (status === "Reserved") return "dirty";
            if (status === "CheckedIn") return "occupied";
            if (status === "CheckedOut") return "clean";
            return "blocked";
        }

        function sameDate(value, compareDate) {
            if (!value) {
                return false;
            }

            const date = new Date(value);
            return date.getFullYear() === compareDate.getFullYear() &&
                date.getMonth() === compareDate.getMonth() &&
                date.getDate() === compareDate.getDate();
        }

        function formatDate(value) {
            if (!value) {
                return "-";
            }

            return new Date(value).toLocaleDateString("de-DE", { day: "2-digit", month: "2-digit", year: "numeric" });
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
