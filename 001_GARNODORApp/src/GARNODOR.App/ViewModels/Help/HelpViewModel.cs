/*
 * Supplies the data behind the Help page: a fixed table of app-wide keyboard shortcuts, a fixed
 * catalogue of help sections, a text search that narrows which sections are shown, and a command
 * that opens the online documentation. The constructor builds the full catalogue once into
 * allSections, copies it into FilteredSections and wires the command. After that, each change to
 * SearchText that SetProperty accepts reruns ApplyFilter. ApplyFilter refills FilteredSections in
 * place from allSections and then updates HasResults. The search never touches KeyboardShortcuts,
 * and allSections is only read after construction, so the full catalogue is always available to
 * rebuild from.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Helpers;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.Core.Licensing;

namespace GARNODOR.App.ViewModels.Help;

/// <summary>
/// Backs the Help page — a searchable reference of the app's pages, the
/// keyboard shortcuts, and the colors used across the app. Sections, shortcuts
/// and swatches are static; only the search filter changes at runtime.
/// </summary>
public sealed class HelpViewModel : ViewModelBase
{
    /// <summary>
    /// The online manual, opened by <see cref="OpenDocumentationCommand"/>.
    /// </summary>
    public const string DocumentationUrl = "https://garnodor-pro.example/docs";

    /// <summary>
    /// Master copy of every section, built once by BuildSections in the constructor. ApplyFilter
    /// only reads it, so the full catalogue survives any number of searches, and FilteredSections
    /// is the only collection that changes. The readonly modifier pins only the reference. Nothing
    /// in this class adds to or removes from the collection after construction.
    /// </summary>
    private readonly ObservableCollection<HelpSection> allSections;

    /// <summary>
    /// App-wide shortcut table shown on the Help page. It is kept apart from the per-section
    /// Shortcuts lists built in BuildSections. It is display text only: nothing here binds a key to
    /// an action, so a changed binding has to be edited into the Keys string by hand. Several
    /// entries (Ctrl + K, Ctrl + L and the Ctrl + number page jumps) are repeated with
    /// page-specific wording inside individual sections, so both places must be kept in step. The
    /// search filter does not read this list, so it stays complete whatever SearchText holds.
    /// </summary>
    public IReadOnlyList<HelpShortcut> KeyboardShortcuts { get; } =
    [
        new() { Keys = "Ctrl + K", Description = "Open the Command Palette — jump to any page, saved Smart List, or feature by typing its name" },
        new() { Keys = "Ctrl + 1", Description = "Go to Dashboard" },
        new() { Keys = "Ctrl + 2", Description = "Go to Business Explorer" },
        new() { Keys = "Ctrl + 3", Description = "Go to Data Studio" },
        new() { Keys = "Ctrl + 4", Description = "Go to Sales Pipeline (CRM)" },
        new() { Keys = "Ctrl + 5", Description = "Go to Smart Lists" },
        new() { Keys = "Ctrl + 6", Description = "Go to Email Center" },
        new() { Keys = "Ctrl + 7", Description = "Go to Advanced Segmentation" },
        new() { Keys = "Ctrl + D", Description = "Go to Direct Mail" },
        new() { Keys = "Ctrl + R", Description = "Go to Reports" },
        new() { Keys = "Ctrl + X", Description = "Go to Data Export" },
        new() { Keys = "Ctrl + U", Description = "Go to Users" },
        new() { Keys = "Ctrl + Shift + K", Description = "Go to Settings" },
        new() { Keys = "Ctrl + L", Description = "Sign out of the current session" },
        new() { Keys = "Ctrl + Q", Description = "Exit the application" },
        new() { Keys = "F1", Description = "Open this Help guide" },
        new() { Keys = "F11", Description = "Toggle fullscreen (Esc also leaves it). GARNODOR-Pro reopens the way you closed it: full screen, maximized or the same size" },
        new() { Keys = "Esc", Description = "Exit fullscreen (only while in fullscreen), or close the active dialog box" },
        new() { Keys = "Enter / F2", Description = "Open the selected row — works across Business Explorer, the Timeline, Notes, Follow-ups, Docs, Segmentation results, and more" },
        new() { Keys = "Double-click", Description = "Same as Enter/F2 — opens the selected row wherever it appears in a table" },
    ];

    /// <summary>
    /// The order of steps matters here. allSections must exist before FilteredSections copies it.
    /// FilteredSections is get-only, so this is the only place its instance is created. ApplyFilter
    /// later edits that same instance rather than replacing it, which keeps anything bound to
    /// FilteredSections attached to the live list.
    /// </summary>
    public HelpViewModel()
    {
        // Builds the catalogue a single time. BuildSections creates new objects on every call, so
        // calling it again would produce a separate set with no link to what FilteredSections
        // holds.
        allSections = BuildSections();
        // Starts with every section visible, which matches hasResults starting true and searchText
        // starting empty. The ObservableCollection constructor copies the items, so the two
        // collections share the same section objects but not membership: clearing FilteredSections
        // leaves allSections intact. With the fifteen sections built below, the page opens listing
        // all fifteen in build order.
        FilteredSections = new ObservableCollection<HelpSection>(allSections);
        // Only an execute delegate is passed, and it discards the command parameter, so a binding
        // may supply any parameter or none at all.
        OpenDocumentationCommand = new RelayCommand(_ => OpenDocumentation());
    }

    /// <summary>
    /// Set only in the constructor, so the same command object serves the page for the view model's
    /// whole lifetime.
    /// </summary>
    public ICommand OpenDocumentationCommand { get; }

    /// <summary>
    /// Static because it reads only the DocumentationUrl constant and calls static helpers. A
    /// failed launch that the Try call reports is shown to the user as a warning dialog rather than
    /// raised as an exception from this method.
    /// </summary>
    private static void OpenDocumentation()
    {
        // TryOpenWebsite follows the Try pattern: a false result comes with an error message in
        // the out parameter, and that message becomes the dialog body under a fixed title. When
        // the call succeeds, error is not read and no dialog appears.
        if (!ExternalLinkLauncher.TryOpenWebsite(DocumentationUrl, out var error))
            ModernDialogWindow.ShowWarning("Couldn't open the documentation", error);
    }

    /// <summary>
    /// Backing field for the search box. It starts as an empty string rather than null, which is
    /// the value the first SetProperty comparison sees.
    /// </summary>
    private string searchText = "";
    /// <summary>
    /// Search text typed on the Help page. Assigning it is the only thing that triggers filtering;
    /// nothing else in the class calls ApplyFilter.
    /// </summary>
    public string SearchText
    {
        // Returns the stored text as it is, so the filter receives exactly what was assigned,
        // including any surrounding spaces or capital letters.
        get => searchText;
        // Each assignment that reaches this setter can refilter the list. For example, typing
        // "pipe" and then "pipel" one character at a time assigns four and then five characters,
        // and each of those assignments is a separate pass.
        set
        {
            // ApplyFilter runs only when SetProperty returns true, and only after it. Because
            // SetProperty receives the field by ref, the filter reads the value just assigned
            // through SearchText, never the previous text. When SetProperty returns false,
            // FilteredSections and HasResults are left exactly as the last filter set them.
            if (SetProperty(ref searchText, value))
                ApplyFilter();
        }
    }

    /// <summary>
    /// Sections shown after filtering by <see cref="SearchText"/>; the full set
    /// stays in <see cref="allSections"/>.
    /// </summary>
    public ObservableCollection<HelpSection> FilteredSections { get; }

    /// <summary>
    /// Starts true because the constructor lists every section before any search has run.
    /// </summary>
    private bool hasResults = true;
    /// <summary>
    /// Reports whether the current search leaves any section to show, so an empty-results state can
    /// be driven from it.
    /// </summary>
    public bool HasResults
    {
        // Always agrees with FilteredSections once ApplyFilter has finished, and agrees with the
        // initial full list before any search.
        get => hasResults;
        // Private, so only ApplyFilter sets it, right after refilling FilteredSections. Outside
        // code therefore cannot make it disagree with the visible list.
        private set => SetProperty(ref hasResults, value);
    }

    /// <summary>
    /// Rebuilds FilteredSections from allSections for the current SearchText. Each section decides
    /// whether it matches through HelpSection.Matches, so the rules for what counts as a hit belong
    /// to HelpSection, not to this method. The list is edited in place because FilteredSections has
    /// no setter. Anything bound to it therefore sees one clear followed by one addition for each
    /// matching section.
    /// </summary>
    private void ApplyFilter()
    {
        // Clearing first ensures no section left over from the previous search survives.
        // ObservableCollection raises a reset notification for the clear, and then an add
        // notification for each section added in the loop.
        FilteredSections.Clear();
        // Where keeps the order of allSections, so matches appear in the same order BuildSections
        // lists them. For example, if only Email Center and Settings match, FilteredSections ends
        // with those two, Email Center first. Adding to FilteredSections while enumerating
        // allSections does not disturb the enumeration, because they are different collections.
        foreach (var s in allSections.Where(s => s.Matches(SearchText)))
            FilteredSections.Add(s);
        // Computed from the refilled list. Zero matches leave FilteredSections empty and set
        // HasResults to false; one or more matches set it to true.
        HasResults = FilteredSections.Count > 0;
    }

    /// <summary>
    /// Creates the fixed catalogue of help sections, one object initializer per page or topic, in
    /// display order. New HelpSection, HelpShortcut and HelpColorSwatch objects are made on each
    /// call. Points are plain strings in which phrases wrapped in double asterisks mark emphasized
    /// labels. Some strings splice in AppEditionInfo.ProductName, by concatenation or by
    /// interpolation, so that wording follows the edition's product name. The qualified and
    /// unqualified AppEditionInfo references resolve to the same type through the using directive.
    /// Edits here change only what the Help page says, not how the app behaves.
    /// </summary>
    private static ObservableCollection<HelpSection> BuildSections() =>
    [
        new()
        {
            // Group is a heading name shared by consecutive sections (Businesses covers seven in a
            // row), Title names the section and Icon holds one glyph. Only the Sales Pipeline
            // section sets ColorSwatches. Its Danger, Warning and Success tiers pair with the 40%
            // and 80% probability bands written in that section's own point, so changing the bands
            // means editing both the point and the swatch labels. Only the Users section sets
            // IconUsesSymbolFont, alongside an Icon written as a character escape.
            Group = "Getting Around",
            Title = "Sidebar & Navigation",
            Icon = "⌘",
            Points =
            [
                "The left sidebar is organized into five sections: OVERVIEW, BUSINESSES, SERVICES, REPORTING, and SYSTEM.",
                "**OVERVIEW** — Dashboard.",
                "**BUSINESSES** — Business Explorer, Business Profile, Data Studio, Sales Pipeline (CRM), Smart Lists, Email Center, Advanced Segmentation.",
                "**SERVICES** — Direct Mail.",
                "**REPORTING** — Reports, Data Export.",
                "**SYSTEM** — Settings, Users, Help.",
                "The Command Palette also includes your pinned Smart Lists.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + K", Description = "Jump straight to any page by typing part of its name" },
                new HelpShortcut { Keys = "Ctrl + L", Description = "Sign out of the current session" },
            ],
        },

        new()
        {
            Group = "Overview",
            Title = "Dashboard",
            Icon = "⌂",
            Points =
            [
                "Your home page — a snapshot of business health at a glance.",
                "KPI cards show total businesses, open opportunities, pipeline value, and weighted pipeline.",
                "**Recent CRM Activity** — a live feed across all businesses. Choose how far back it goes (All, or the last 1, 2, 5, 10 or 25 years) in Settings > Dashboard.",
                "**At-Risk and Stalled Opportunities** — overdue on expected close date (At-Risk), no update in N+ days (Stalled), or both.",
                "The Stalled threshold only affects the Stalled half; At-Risk is driven by close date regardless of the threshold.",
                "Each row shows a colored tag explaining why it qualified.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click", Description = "Opens the selected row in Overdue Follow-ups or Next 7 Days Follow-ups" },
                new HelpShortcut { Keys = "Ctrl + 1", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Business Explorer",
            Icon = "⌕",
            Points =
            [
                "Search, filter, and bulk-manage your full business list.",
                "Filter by category, CRM status, business status, city, province, and more. **Data Quality** finds records having, or missing, an email, phone, website, city, province or country (two groups in the list).",
                "**Find duplicates** (the dropdown after Data Quality) shows only records that share the same email, phone, name, website or address with another record, each set listed together, so you can compare them and edit or delete the extra ones. Case, spaces and punctuation don't matter, and Inc./Ltd. at the end of a name is ignored.",
                "**Type** shows businesses, people or both. **+ New Record** adds a business or a person; choose which it starts as in Settings > New Records.",
                "Select multiple rows for Bulk Edit or Send Bulk Email.",
                "**Export Results** / **Export Selected** — CSV or Excel, saved to your configured export folder (Settings > Export Location).",
                "Every export shows a confirmation dialog with the exact record count and file path.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click / Enter / F2", Description = "Opens the selected business's profile" },
                new HelpShortcut { Keys = "Ctrl + 2", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Business Profile",
            Icon = "▨",
            Points =
            [
                "The name, the Overview summary figures and every value in Business Details can be selected with the mouse and copied (Ctrl+C, or right-click > Copy). The same goes for Business Explorer's Quick Preview.",
                "**Double-click** anywhere in Business Details to start editing (the same as Edit Business). While editing, **Esc** cancels without saving, the same as Cancel.",
                "Everything about one business or person, organized into tabs. **Status** and **CRM Status** show as badges under the name; the Overview starts with one summary strip: pipeline value, **Manual Estimate**, source and a lead insight (with any missing data), then Business Details.",
                "**Business or Person** — choose the type at the top of the edit form. A person has a first and last name instead of a business name, and the business-only fields (business and corporation numbers) are hidden. Everywhere else, including lists, labels and exports, a person shows as First Last.",
                "**Key Dates** — birthdays, anniversaries, home purchase anniversaries, policy, mortgage or contract renewals, service reminders (a furnace tune-up or tire change every year), warranty, visa/permit or passport expiry, lease ends, or any label you type. Choose **Other** and type a **Description** (such as Graduation) for anything else; the description is shown in the list and the reminder. For other labels the description is an optional note. Each one gets a follow-up a set number of days before it comes round (14 by default; 0 for none), due on the day itself. Tick **Every year** for birthdays and anniversaries: enter the month and day, and the year only if you know it (with a year, the reminder says the age or number of years; without one it still comes every year). A one-time date such as a renewal uses a full date. Reminders are made while the app is open; a date that passed in the last week while it was closed still gets one.",
                "**Overview** — contact details, address, and CRM/lead info; the Business Details card also shows when the profile was created and last modified. Typing in **Category** suggests the values you already use plus a starter list of industries (Heating & AC, Real Estate, Immigration, Photography…), so records group neatly; any other text is fine too.",
                "**Social Media** — optional YouTube, Facebook, WhatsApp, Instagram, X (Twitter), LinkedIn, TikTok, WeChat, and Threads fields; filterable in Segmentation and Smart Lists.",
                "**Timeline** — full activity history with type filtering, always starting with a \"Profile Created\" or \"Profile Imported\" entry.",
                "**Notes** — free-text notes.",
                "**Follow-ups** — scheduled tasks with a type, due date, and assignee. **Complete** marks one done; a completed one shows **Reopen** to set it back to Open. **Delete** removes it (after you confirm). Long subjects wrap onto more lines.",
                "**Docs** — upload files with an optional description and category, searchable by file name or description.",
                "**Opportunities** — this business's deals.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click / Enter / F2", Description = "Opens a Note, Follow-up, or an Opportunity/Follow-up entry on the Timeline" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Data Studio",
            Icon = "⇩",
            Points =
            [
                "Import businesses from a spreadsheet or CSV.",
                "Column mapping, duplicate detection, and validation before committing the import.",
                "**People** — map **First Name** and **Last Name** columns (and leave Business Name unmapped) and each row is imported as a person. A **Record Type** column with Business or Person also works. **Birthday**, **Anniversary** and **Renewal Date** columns become key dates with reminders; dates like 2026-03-04, 3/4/2026 or March 4 are read, and a date that can't be read is skipped with a warning.",
                "**Status** and **CRM Status** columns can be mapped too. Values are matched to the app's lists, ignoring capitals (for example \"client\" becomes Customer and \"lost\" Not Interested); a value it doesn't know is skipped with a warning, and new records then get Active and New.",
                "Step 5 (File Duplicates): set each duplicate row to **Import** or **Skip** in the **Decision** column, or click **Keep First, Skip Others** to import only the first row of each group. Skipped rows are left out of the import; Undecided rows are imported.",
                "Step 6 (Existing Records Match Review): use **Show** to review only **Strong**, **Review**, **Weak** or **Undecided** matches; Back, Next and Go to record then move through just those. Click **Refresh** after making decisions to update the list (for example, so decided matches leave Undecided).",
                "If every row is blocked by validation errors, **Finish Import** still finishes and tells you 0 records were saved and how many were blocked.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + 3", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Sales Pipeline (CRM)",
            Icon = "◎",
            Points =
            [
                "A Kanban-style view of all open opportunities grouped by stage.",
                "See deal flow at a glance and move deals between stages.",
                "Each card's Probability badge is color-coded: red below 40%, orange from 40% up to 80%, green from 80% and up.",
                "Rename the stage headings, or hide stages you don't use, in **Settings > Sales Pipeline Stages**. Opportunities stay in their stages, and the last two still close a deal as won or lost.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + 4", Description = "Jump straight to this page" },
            ],
            ColorSwatches =
            [
                new HelpColorSwatch { Label = "Below 40%", Tier = "Danger" },
                new HelpColorSwatch { Label = "40% - 80%", Tier = "Warning" },
                new HelpColorSwatch { Label = "80% & up", Tier = "Success" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Smart Lists",
            Icon = "≡",
            Points =
            [
                "Similar to Segmentation, but meant for lists you'll re-run repeatedly, such as \"Ontario prospects, no contact in 30 days.\"",
                "Pin your most-used lists to the top. Saved Smart Lists stays on screen while you scroll.",
                "Typical uses: a monthly newsletter audience (add the list as recipients in Email Center), prospects with no website, new records this month, records missing a phone or email.",
                "The list shows one page at a time: use **First / Previous / Next / Last**, **Go to page** and **Rows per page** (10 to 500) under it. **Load More** pages in the rest when not everything is loaded.",
                "Pinned lists also show up directly in the Command Palette (Ctrl+K).",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + 5", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Email Center",
            Icon = "✉",
            Points =
            [
                "Bulk email campaigns with merge-field personalization, such as {{BusinessName}}, {{City}}, {{Phone}}.",
                "**{{FirstName}}**, **{{LastName}}** and **{{FullName}}** use a person's own name, or a business's Contact Person. With no first name, {{FirstName}} becomes \"there\" (\"Hi there,\"); change the word in Settings > Outgoing Email.",
                "**Formatting toolbar** (above Body (HTML), and in the pop-up editor) — select text, then click: bold, italic, underline, font, size, color, highlight, left/center/right, indent, bullets, numbering, line break, picture, or clear formatting. The Body preview shows the result; Ctrl+Z undoes a step. **Email width** and **Position** set the width of the whole email and place it left, center or right; every email is 600 px wide and centered unless you choose otherwise (Full width fills the recipient's window). **Background** sets a color behind the whole email. **Picture > Browse** uses a picture from this computer (PNG, JPG or GIF, up to 2 MB) and sends it inside the email; a web address works too.",
                "**Attachments** — under the formatting toolbar, just above the body, **Add Attachment...** attaches files that every recipient receives (up to 10 files, 10 MB each, 15 MB together). They are copied when you send or schedule, and are not saved with a template. The **Send Email** window on a Business Profile has the same toolbar, Insert Link and attachments, and the same **Append compliance footer** box (ticked by default; untick it for a personal reply that isn't marketing).",
                "**Insert Link** (in the formatting toolbar, next to Picture) adds a clickable link without typing HTML: enter the address and the text to show. Select words first to turn them into the link. An address can also be a merge field such as {{Website}}.",
                "**History** — past campaigns and their send status. Email opens sync automatically when the app starts and every 10 minutes; **Sync Opens** checks right away.",
                "**Recipient Detail** shows each recipient's opens, when they last opened the email, and **Opened With**: the email program or browser of that open, such as Outlook on Windows (hover for the full details).",
                "**Skip recipients who already received this template** is checked twice: when the campaign is built, and again when it sends. A campaign scheduled for later skips anyone another campaign has sent that template to in the meantime; they show under **Skipped** in History.",
                "**Only send/exclude recipients by Status and CRM Status** is also checked twice. If a business's Status or CRM Status changes before a scheduled campaign sends (for example it becomes a Customer and the rule is **Do not Send** if CRM Status is Customer), it's skipped and shows as **ExcludedByStatusRule** in the campaign's details. The rule only removes recipients; it never adds new ones.",
                "**Unsubscribe link** — with **Append compliance footer** ticked, each email ends with your name and mailing address and an **unsubscribe here** link (Gmail, Outlook and Yahoo may also show their own Unsubscribe button). Anyone who clicks it is added to the Suppression List automatically when opens next sync, so they're skipped by every later campaign. Without an active license the footer asks them to reply with UNSUBSCRIBE instead.",
                "**Suppression List** — addresses that have opted out (by the unsubscribe link, or added by hand) or bounced. Every send skips them, including campaigns already scheduled. Type in the search box above the list to find an address by email or reason.",
                "**Bounces** — an address your mail server refuses while sending shows as **Failed** in the campaign. Most bounces arrive later as \"Undeliverable\" or \"Delivery Status Notification (Failure)\" emails in the inbox you send from, which GARNODOR-Pro doesn't read: copy those addresses into Suppression List → **Add many at once**, one per line or separated by commas, with the reason Bounced.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + 6", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Businesses",
            Title = "Advanced Segmentation",
            Icon = "≋",
            Points =
            [
                "Build reusable, saved filter definitions using rule groups with AND/OR logic across any business field.",
                "Run a segment to get a live list of matching businesses.",
                "Click the **arrow** next to the page title to hide or show the description and make more room on a small screen. New, Save Segment and Run Segment stay beside the title.",
                "Use it when Smart Lists isn't enough: Or, exclusions, ranges, or starts/ends with. For example a territory of several postal areas, or everyone except customers. Export the results for call lists and mail merges.",
                "**Rules Join** (And/Or) applies to a whole group: changing it on one rule changes every rule in that group.",
                "**+ Rule** adds a rule to the last group; **+ Group** starts a new group. **Join Groups With** (And/Or) then combines the groups, so two groups let you mix And with Or.",
                "The **Operator** list depends on the field: text fields offer Contains, StartsWith and so on; number and date fields offer comparisons and **Between**.",
                "**Second Value** is the end of the range for **Between** (Opportunity Value, Import Session ID, Date Added, Date Updated); it is greyed out otherwise. Type dates as 2026-09-30; a number or date the app can't read is refused with a message.",
                "**Pin** keeps a saved segment at the top of Saved Segments, which stays on screen while you scroll.",
                "**Record Type** (Business or Person), **First Name** and **Last Name** filter people. **Key Date In Next (Days)** finds everyone with a birthday, anniversary or renewal coming up, for example LessThanOrEqual 30; **Key Date Label** finds records with a given key date (Is Empty = none at all).",
                "**Opportunity Value** is the total of a business's open Sales Pipeline opportunities, and the lead score's opportunity bonus uses it too. **Manual Estimate** is the separate figure typed on its profile.",
                "The list shows one page at a time: use **First / Previous / Next / Last**, **Go to page** and **Rows per page** (10 to 500) under it. **Load More** pages in the rest when not everything is loaded.",
                "Export results to CSV or Excel.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click / Enter / F2", Description = "Opens the selected business from the results table" },
                new HelpShortcut { Keys = "Ctrl + 7", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Services",
            Title = "Direct Mail",
            Icon = "▤",
            Points =
            [
                "Build a physical mailing list by filtering businesses (province, city, status, CRM status, industry, category), then print mailing labels for a print campaign.",
                "Check Recipients previews the list before printing; Print Labels generates labels using the selected Label Sheet format.",
                "The list shows one page at a time: use **First / Previous / Next / Last**, **Go to page** and **Rows per page** (10 to 500) under it. **Load More Matching** pages in the rest when not everything is loaded.",
                "Include businesses already mailed on another campaign, if left unchecked, keeps a business from receiving the same mailing twice.",
                "**Campaigns** — history of past print runs, with **Re-export All** and **Reprint All**.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click / Enter / F2", Description = "Opens the selected recipient's Business Profile" },
                new HelpShortcut { Keys = "Ctrl + D", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Reporting",
            Title = "Reports",
            Icon = "▣",
            Points =
            [
                "A hub of nine analytical report tabs: Pipeline Velocity, Sales Rep Performance, Won/Lost Monthly Trend, Campaign Performance, Rep Productivity, Follow-up Compliance, Stale Businesses, Data Completeness, and Source & Channel Breakdown.",
                "**Campaign Performance**: double-click a campaign to see who it went to and each recipient's open history: when the email was opened, the IP address and the email program or browser (**Opened With**; hover for the full details).",
                "Every tab shares the same building blocks: a Date Range filter, Export CSV/Excel, an Auto-Send Schedule that emails the report out automatically, and a Recent Sends log confirming past deliveries.",
                "Before saving an Auto-Send Schedule, add at least one address under **Settings > Report Email Recipients** — **Save Schedule** reminds you if none are set.",
                "Removing every address in **Settings > Report Email Recipients** asks you to confirm first: with no recipients, all Auto-Send Schedules are turned **Off**. Cancel to keep the list as it was.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click / Enter / F2", Description = "Opens the selected row's underlying record, where applicable" },
                new HelpShortcut { Keys = "Ctrl + R", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Reporting",
            Title = "Data Export",
            Icon = "⬇",
            Points =
            [
                "A dedicated export tool, separate from the per-page Export buttons which export whatever's currently filtered or on screen.",
                "Choose a Dataset: Businesses, Opportunities, or Activities (Timeline).",
                "A Businesses export includes **Opportunity Value** (the total of open Sales Pipeline opportunities) and **Manual Estimate** (the figure typed on the profile) as separate columns.",
                "For Activities, optionally set a date range — leave blank for everything.",
                "**Preview Count** shows how many records will be included before you export.",
                "**Export to CSV** or **Export to Excel** — saved to your configured export folder.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + X", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "System",
            Title = "Settings",
            Icon = "⚙",
            Points =
            [
                "**Appearance** — switch between Light, Dark, and RalnoNix Blue themes.",
                "**Company Logo** — upload a logo shown in the app's header.",
                "**Custom Field Names** — rename the three spare fields on every business (Other 1, Other 2, Other 3) to names that fit what you store there, such as Licence No. or Territory. The names show on the Business Profile, in Bulk Edit, Smart Lists, Advanced Segmentation and the Import Wizard. Only the name changes; the saved information stays as it is.",
                "**Sales Pipeline Stages** — rename the six pipeline stages (Lead, Qualified, Proposal, Negotiation, Won, Lost), for example to Enquiry or Quote Sent. The new names show on the Sales Pipeline, in the opportunity editor, on the Dashboard, the Business Profile, the Pipeline Velocity report and in exports. Only the name changes. Untick **Show** to hide a stage: it loses its column and Dashboard row. One of the first four stages always stays, and they can only be hidden when no opportunities are in them; Won and Lost can always be hidden, and deals can still be closed from the editor.",
                "**Export Location** — choose where CSV/Excel exports are saved; defaults to Desktop\\GARNODOR-Exports if not customized.",
                "**Outgoing Email (SMTP)** — the email account used to send campaigns and reports. Gmail, Yahoo, iCloud and most others need an **app password** from your account's security settings, not your normal password. Microsoft 365 and Outlook.com accounts use **Sign in with Microsoft** instead (choose it under Sign-in Method; you sign in on Microsoft's page in your browser). Microsoft has turned off sending from other programs for many personal Outlook.com and Hotmail addresses, with no way to turn it back on; if Test Connection says so, use another account (your own domain's email, or Gmail with an app password). The " + AppEditionInfo.ProductName + " Documentation has provider-by-provider steps.",
                "**New Records** — whether + New Record in Business Explorer starts as a Business or a Person.",
                "**Dashboard** — how far back the Dashboard's Recent CRM Activity goes: All, or the last 1, 2, 5, 10 or 25 years.",
                "**Results limits** — how many rows load at once in Business Explorer, Smart Lists, Advanced Segmentation and Direct Mail (each has its own limit, up to 25,000). **Load More** on each page brings in the rest.",
                "Time zone and other application preferences.",
                "Backup & Restore section — two ways to back up: **Backup Now** saves just the database; **Full Backup** also packages uploaded documents, Email Center pictures and attachments, and app settings into one zip.",
                "**Delete automatic backups older than [14] days** (on to start with, 1 to 365 days) — after each automatic backup, older automatic backups are deleted; the newest 3 are always kept, however old. **Backup Now** backups and Full Backups are never deleted. Turning it off asks first: every automatic backup is then kept, so the backup folder keeps growing. Click **Save Backup Schedule** to apply.",
                "**Reps** see this page as **My Settings**, with only their own options: Startup Behavior, App Messages and Appearance. Everything else here is for Admins.",
                "Restoring a backup replaces all live data and restarts the app; restoring a **Full Backup** additionally asks you to re-enter your outgoing email password afterward.",
                "Diagnostics — **Send Diagnostics** packages your recent log files, plus your version and system info, into a single zip file ready to attach to a support email.",
                $"**Moving to a new computer** — in **License**, click **Move to Another Computer...** on the old computer. It offers a **Full Backup** first, then releases your license and closes {GARNODOR.Core.Licensing.AppEditionInfo.ProductName}. Install it on the new computer, enter the same license key, and restore the Full Backup there.",
                "If the old computer is lost or broken, use **Move your license** on the license website (the link is also on the Buy page): enter your license key and purchase email, and you'll be emailed a link to release it. A license can be moved 3 times in any 12 months; after that, contact us.",
                $"**License** shows which versions your license covers. A license key only works in the edition it was bought for; {GARNODOR.Core.Licensing.AppEditionInfo.ProductName} refuses a key from another edition.",
                $"**Upgrade** — when a paid upgrade to a newer major version of {GARNODOR.Core.Licensing.AppEditionInfo.ProductName} is available for your license, an **Upgrade available** box appears in **License**. **Upgrade...** copies your license key and opens the upgrade page; paste the key there with the email you bought it under.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + Shift + K", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "System",
            Title = "Users",
            Icon = "\uE716",
            IconUsesSymbolFont = true,
            Points =
            [
                "Manage who can sign in and what they can access, and review the app's sign-in history. Admin-only.",
                "**Two types of user.** **Admin**: every page, can change or delete any record, manages users, settings and backups (the first account is always an Admin). **Rep**: everyday work, sees all businesses, but changes only what belongs to them.",
                "**Pages a Rep can't open:** Direct Mail (and Send Direct Mail... in Business Explorer), Reports (and scheduled report emails), Data Export and Users. They're hidden from a Rep's sidebar and command palette. For a Rep, **Settings** becomes **My Settings**, with only their own options: the page GARNODOR-Pro opens on, App Messages and the theme. Everything else (Dashboard, Business Explorer, profiles, Data Studio and imports, Sales Pipeline, Smart Lists, Email Center, Advanced Segmentation, Help) is open to both.",
                "**What a Rep can change:** businesses they created (edit, delete, key dates); notes they added and documents they uploaded (anyone can add notes, follow-ups and documents to any business); follow-ups and opportunities assigned to them (a Rep's new opportunities are always theirs, and only an Admin can reassign one); their own Smart Lists, segments and email templates (anyone's can be run or used). In Business Explorer, Bulk Edit, CRM Status, Business Status and Delete skip records someone else created and say how many were skipped.",
                "**Add User** / **Edit** — set Username (locked once created), Full Name, Role (Admin or Rep), Active (controls whether the account can sign in), and Password.",
                "**Delete** permanently removes a user account.",
                "**Login History** — every sign-in/sign-out event, most recent first.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Ctrl + U", Description = "Jump straight to this page" },
            ],
        },

        new()
        {
            Group = "Tips & Troubleshooting",
            Title = "Good to Know",
            Icon = "ⓘ",
            Points =
            [
                "Exports go to your configured export folder (Settings > Export Location); each export confirms the exact path once it finishes.",
                "A progress indicator appears during any operation that takes noticeable time — exports, bulk edits.",
                "If the screen looks unresponsive during one of these, check for this overlay before assuming something's stuck.",
                "**Long lists** — every list that can grow long shows one page at a time, with **First**, **Back**, **Next**, **Last**, **Go to page**, **Rows per page** and the total underneath. In a narrow panel the page buttons show only arrows (« ‹ › »); hover over one to see its name. Clicking a column heading sorts the rows on the current page.",
                $"**Your data folder** — {GARNODOR.Core.Licensing.AppEditionInfo.ProductName} keeps its database, backups, uploaded documents, settings, license and logs in **%LocalAppData%\\{GARNODOR.Core.Licensing.AppEditionInfo.ProductName}**. Each edition has its own folder, so editions installed side by side never share data.",
                "**Update banner** — when a newer " + GARNODOR.Core.Licensing.AppEditionInfo.ProductName + " version is released, a banner appears across the top of the app showing the new version and the one you're on. It's checked quietly in the background each time the app starts and never delays startup.",
                "Click **What's new** on the banner to read the new version's release notes. After you update, a **What's new** window lists the changes once. Settings > License links to the full **Release notes** and the **License agreement (EULA)**.",
                "Click **Download** on the banner to open the " + GARNODOR.Core.Licensing.AppEditionInfo.ProductName + " download page and get the new installer; click **✕** to hide it until the next launch. Your data isn't affected by updating.",
                "If the new version is a major version your license doesn't cover, or a paid upgrade is available for your license, the banner also shows **Upgrade license**. It only ever offers releases and upgrades for " + GARNODOR.Core.Licensing.AppEditionInfo.ProductName + " itself.",
                "Don't want these bars? In **Settings > App Messages**, clear **Show new version notices** or **Show upgrade offers**. An **Important update** (for example a security fix) still shows, and **Settings > License** always shows whether a new version or an upgrade is available.",
                "**Messages from RalnoNix** — occasionally a coloured banner at the top of the app carries a short notice for " + GARNODOR.Core.Licensing.AppEditionInfo.ProductName + " users (blue for information, green for good news, amber for a warning, red for something important). Some include a button (such as **Learn more**) that opens a web page in your browser. Click **✕** to close it; it stays closed until a new message is posted. Time-limited notices appear and disappear on their own while the app is open. To stop seeing these messages, clear **Show messages from RalnoNix** in **Settings > App Messages**.",
                "**About** — GARNODOR (RalnoNix Business Intelligence Suite) is a product of RalnoNix Inc. RalnoNix and its logo (3 horizontal stripes & a circle) are registered trademarks of RalnoNix Inc.",
            ],
            Shortcuts =
            [
                new HelpShortcut { Keys = "Double-click / Enter / F2", Description = "Works on every table with an Action column (Notes, Follow-ups, Docs) — same as clicking the row's own button" },
                new HelpShortcut { Keys = "Esc", Description = "Closes the active dialog box" },
            ],
        },
    ];
}
