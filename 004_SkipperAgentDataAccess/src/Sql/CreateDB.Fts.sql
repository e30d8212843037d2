-- Full-text indexes over the FtsText columns; runs on every start, so every object is
-- created only when missing. The triggers keep the external-content indexes in step.

CREATE VIRTUAL TABLE IF NOT EXISTS TranscriptEventFts USING fts5(
    FtsText,
    content = 'TranscriptEvent',
    content_rowid = 'TranscriptEventId'
);

CREATE TRIGGER IF NOT EXISTS TranscriptEvent_Fts_AfterInsert AFTER INSERT ON TranscriptEvent
BEGIN
    INSERT INTO TranscriptEventFts (rowid, FtsText) VALUES (new.TranscriptEventId, new.FtsText);
END;

CREATE TRIGGER IF NOT EXISTS TranscriptEvent_Fts_AfterDelete AFTER DELETE ON TranscriptEvent
BEGIN
    INSERT INTO TranscriptEventFts (TranscriptEventFts, rowid, FtsText) VALUES ('delete', old.TranscriptEventId, old.FtsText);
END;

CREATE TRIGGER IF NOT EXISTS TranscriptEvent_Fts_AfterUpdate AFTER UPDATE OF FtsText ON TranscriptEvent
BEGIN
    INSERT INTO TranscriptEventFts (TranscriptEventFts, rowid, FtsText) VALUES ('delete', old.TranscriptEventId, old.FtsText);
    INSERT INTO TranscriptEventFts (rowid, FtsText) VALUES (new.TranscriptEventId, new.FtsText);
END;

CREATE VIRTUAL TABLE IF NOT EXISTS MailMemoryFts USING fts5(
    FtsText,
    content = 'MailMemory',
    content_rowid = 'MailMemoryId'
);

CREATE TRIGGER IF NOT EXISTS MailMemory_Fts_AfterInsert AFTER INSERT ON MailMemory
BEGIN
    INSERT INTO MailMemoryFts (rowid, FtsText) VALUES (new.MailMemoryId, new.FtsText);
END;

CREATE TRIGGER IF NOT EXISTS MailMemory_Fts_AfterDelete AFTER DELETE ON MailMemory
BEGIN
    INSERT INTO MailMemoryFts (MailMemoryFts, rowid, FtsText) VALUES ('delete', old.MailMemoryId, old.FtsText);
END;

CREATE TRIGGER IF NOT EXISTS MailMemory_Fts_AfterUpdate AFTER UPDATE OF FtsText ON MailMemory
BEGIN
    INSERT INTO MailMemoryFts (MailMemoryFts, rowid, FtsText) VALUES ('delete', old.MailMemoryId, old.FtsText);
    INSERT INTO MailMemoryFts (rowid, FtsText) VALUES (new.MailMemoryId, new.FtsText);
END;
