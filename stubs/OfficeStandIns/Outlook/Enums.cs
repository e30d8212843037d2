// Stand-in for the enumerations of Outlook's object model (Microsoft.Office.Interop.Outlook),
// with the values the real type library gives them.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlObjectClass
    {
        olApplication = 0, olNamespace = 1, olFolder = 2, olRecipient = 4, olAttachment = 5,
        olAppointment = 26, olExplorer = 34, olInspector = 35, olContact = 40, olMail = 43,
        olReport = 46, olTask = 48, olMeetingRequest = 53, olMeetingCancellation = 54,
        olMeetingResponseNegative = 55, olMeetingResponsePositive = 56, olMeetingResponseTentative = 57
    }

    /// <summary>
    /// Outlook's real OlItemType also has olJournalItem = 4, olNoteItem = 5, olPostItem = 6 and
    /// olDistributionListItem = 7, which are missing from this stub.
    /// </summary>
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3 }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6,
        olFolderCalendar = 9, olFolderContacts = 10, olFolderTasks = 13, olFolderDrafts = 16, olFolderJunk = 23
    }

    public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }

    public enum OlResponseStatus
    {
        olResponseNone = 0, olResponseOrganized = 1, olResponseTentative = 2,
        olResponseAccepted = 3, olResponseDeclined = 4, olResponseNotResponded = 5
    }

    public enum OlSearchScope
    {
        olSearchScopeCurrentFolder = 0, olSearchScopeAllFolders = 1, olSearchScopeAllOutlookItems = 2,
        olSearchScopeSubfolders = 3, olSearchScopeCurrentStore = 4
    }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlMeetingRecipientType { olOrganizer = 0, olRequired = 1, olOptional = 2, olResource = 3 }

    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }

    public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }

    public enum OlExchangeStoreType
    {
        olPrimaryExchangeMailbox = 0, olExchangeMailbox = 1, olExchangePublicFolder = 2,
        olNotExchange = 3, olAdditionalExchangeMailbox = 4
    }

    /// <summary>
    /// Outlook's real OlMeetingStatus also has olMeetingReceivedAndCanceled = 7, which is missing
    /// here.
    /// </summary>
    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5 }

    public enum OlCategoryColor
    {
        olCategoryColorNone = -1, olCategoryColorRed = 1, olCategoryColorOrange = 2, olCategoryColorPeach = 3,
        olCategoryColorYellow = 4, olCategoryColorGreen = 5, olCategoryColorTeal = 6, olCategoryColorOlive = 7,
        olCategoryColorBlue = 8, olCategoryColorPurple = 9, olCategoryColorMaroon = 10, olCategoryColorSteel = 11,
        olCategoryColorDarkSteel = 12, olCategoryColorGray = 13, olCategoryColorDarkGray = 14,
        olCategoryColorBlack = 15, olCategoryColorDarkRed = 16, olCategoryColorDarkOrange = 17,
        olCategoryColorDarkPeach = 18, olCategoryColorDarkYellow = 19, olCategoryColorDarkGreen = 20,
        olCategoryColorDarkTeal = 21, olCategoryColorDarkOlive = 22, olCategoryColorDarkBlue = 23,
        olCategoryColorDarkPurple = 24, olCategoryColorDarkMaroon = 25
    }

    public enum OlCategoryShortcutKey
    {
        olCategoryShortcutKeyNone = 0, olCategoryShortcutKeyCtrlF2 = 2, olCategoryShortcutKeyCtrlF3 = 3,
        olCategoryShortcutKeyCtrlF4 = 4, olCategoryShortcutKeyCtrlF5 = 5, olCategoryShortcutKeyCtrlF6 = 6,
        olCategoryShortcutKeyCtrlF7 = 7, olCategoryShortcutKeyCtrlF8 = 8, olCategoryShortcutKeyCtrlF9 = 9,
        olCategoryShortcutKeyCtrlF10 = 10, olCategoryShortcutKeyCtrlF11 = 11, olCategoryShortcutKeyCtrlF12 = 12
    }

    public enum OlSortOrder { olSortNone = 0, olAscending = 1, olDescending = 2 }

    public enum OlViewType { olTableView = 0, olCardView = 1, olCalendarView = 2, olIconView = 3, olTimelineView = 4 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public enum OlMarkInterval { olMarkToday = 0, olMarkTomorrow = 1, olMarkThisWeek = 2, olMarkNextWeek = 3, olMarkNoDate = 4, olMarkComplete = 5 }

    public enum OlMeetingResponse { olMeetingTentative = 2, olMeetingAccepted = 3, olMeetingDeclined = 4 }

    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5 }
}
