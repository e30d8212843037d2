-- Full schema of a new profile database (already at DatabaseVersion). Times are ISO 8601 text.

CREATE TABLE IF NOT EXISTS Properties (
    Name TEXT NOT NULL PRIMARY KEY,
    Value TEXT NULL,
    DataType INTEGER NOT NULL DEFAULT 0,
    IsEncrypted INTEGER NOT NULL DEFAULT 0,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TranscriptEvent (
    TranscriptEventId INTEGER PRIMARY KEY,
    EventKind TEXT NOT NULL,
    Visibility TEXT NOT NULL DEFAULT 'Visible',
    SurfaceKind TEXT NULL,
    WindowHandle INTEGER NULL,
    ItemIdentityKey TEXT NULL,
    ItemEntryId TEXT NULL,
    Subject TEXT NULL,
    SenderDisplayName TEXT NULL,
    TextFormat TEXT NOT NULL DEFAULT 'text',
    DisplayText TEXT NULL,
    ContentText TEXT NULL,
    PayloadJson TEXT NULL,
    OutlookContextJson TEXT NULL,
    MemorySummaryText TEXT NULL,
    TurnScope TEXT NULL,
    TokenCountEstimate INTEGER NULL,
    PromptTokenCount INTEGER NULL,
    CompletionTokenCount INTEGER NULL,
    TotalTokenCount INTEGER NULL,
    FtsText TEXT NULL,
    CreatedAtUtc TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_TranscriptEvent_ItemIdentityKey_TranscriptEventId
    ON TranscriptEvent (ItemIdentityKey, TranscriptEventId);

CREATE TABLE IF NOT EXISTS MailMemory (
    MailMemoryId INTEGER PRIMARY KEY,
    Origin TEXT NOT NULL,
    StoreId TEXT NOT NULL,
    FolderId TEXT NULL,
    FolderPath TEXT NULL,
    EntryId TEXT NOT NULL,
    SearchKey TEXT NULL,
    ConversationId TEXT NULL,
    ConversationIndex TEXT NULL,
    MessageClass TEXT NULL,
    MessageDateUtc TEXT NOT NULL,
    InternetMessageId TEXT NULL,
    Sender TEXT NULL,
    Recipients TEXT NULL,
    Subject TEXT NULL,
    Body TEXT NULL,
    FtsText TEXT NULL,
    HasAttachments INTEGER NOT NULL DEFAULT 0,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    UNIQUE (StoreId, EntryId)
);

CREATE INDEX IF NOT EXISTS idx_MailMemory_Origin_MessageDateUtc
    ON MailMemory (Origin, MessageDateUtc);

CREATE INDEX IF NOT EXISTS idx_MailMemory_ConversationIndex
    ON MailMemory (ConversationIndex);

CREATE TABLE IF NOT EXISTS MailMemoryEmbedding (
    MailMemoryId INTEGER NOT NULL PRIMARY KEY REFERENCES MailMemory (MailMemoryId),
    EmbeddingModel TEXT NOT NULL,
    EmbeddingVersion INTEGER NOT NULL,
    EmbeddedTextHash TEXT NOT NULL,
    VectorDimension INTEGER NOT NULL,
    Vector BLOB NOT NULL,
    CreatedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Learning (
    LearningId INTEGER PRIMARY KEY,
    ScopeType TEXT NOT NULL DEFAULT 'profile',
    Source TEXT NOT NULL DEFAULT 'manual',
    IdentitySmtpAddress TEXT NULL,
    LearningKind TEXT NOT NULL DEFAULT 'general',
    Name TEXT NOT NULL UNIQUE,
    DisplayName TEXT NULL,
    SummaryText TEXT NULL,
    PromptContextText TEXT NULL,
    DetailText TEXT NULL,
    EvidenceJson TEXT NULL,
    Confidence REAL NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    LastUsedAtUtc TEXT NULL
);

CREATE TABLE IF NOT EXISTS WorkflowDefinitions (
    WorkflowId INTEGER PRIMARY KEY,
    TriggerKind TEXT NOT NULL,
    DisplayName TEXT NOT NULL DEFAULT '',
    IsEnabled INTEGER NOT NULL DEFAULT 0,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    DefinitionJson TEXT NOT NULL,
    ConversationJson TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);
