-- The certificate management database for the SQL Server stand-in (SQLite dialect): only the columns
-- that ClmMaProxy's queries and the agent's schema use. dbts holds the rowversion counter (@@dbts);
-- every insert and update of Profiles and Requests bumps it and stamps the row with the new value.
CREATE TABLE dbts (ts INTEGER NOT NULL);
INSERT INTO dbts VALUES (0);

CREATE TABLE UserNameCache (unc_user_uuid TEXT PRIMARY KEY, unc_user_nt4_name TEXT);
CREATE TABLE Smartcards (sc_uuid TEXT PRIMARY KEY, sc_status INTEGER, sc_serial_number TEXT, sc_permanent_sc_uuid TEXT);
CREATE TABLE Profiles (pr_uuid TEXT PRIMARY KEY, pr_profile_template_uuid TEXT, pr_status INTEGER, pr_assigned_user_uuid TEXT, pr_sc_uuid TEXT, pr_ts INTEGER);
CREATE TABLE Requests (req_uuid TEXT PRIMARY KEY, req_type TEXT, req_status INTEGER, req_priority INTEGER, req_target_user_uuid TEXT, req_profile_uuid TEXT, req_profile_template_uuid TEXT, req_ts INTEGER);

CREATE TRIGGER Profiles_insert AFTER INSERT ON Profiles BEGIN
  UPDATE dbts SET ts = ts + 1;
  UPDATE Profiles SET pr_ts = (SELECT ts FROM dbts) WHERE rowid = NEW.rowid;
END;
CREATE TRIGGER Profiles_update AFTER UPDATE ON Profiles WHEN NEW.pr_ts IS OLD.pr_ts BEGIN
  UPDATE dbts SET ts = ts + 1;
  UPDATE Profiles SET pr_ts = (SELECT ts FROM dbts) WHERE rowid = NEW.rowid;
END;
CREATE TRIGGER Requests_insert AFTER INSERT ON Requests BEGIN
  UPDATE dbts SET ts = ts + 1;
  UPDATE Requests SET req_ts = (SELECT ts FROM dbts) WHERE rowid = NEW.rowid;
END;
CREATE TRIGGER Requests_update AFTER UPDATE ON Requests WHEN NEW.req_ts IS OLD.req_ts BEGIN
  UPDATE dbts SET ts = ts + 1;
  UPDATE Requests SET req_ts = (SELECT ts FROM dbts) WHERE rowid = NEW.rowid;
END;

INSERT INTO UserNameCache VALUES
  ('11111111-1111-1111-1111-111111111111', 'CONTOSO\alice'),
  ('22222222-2222-2222-2222-222222222222', 'CONTOSO\bob'),
  ('33333333-3333-3333-3333-333333333333', 'CONTOSO\carol');

INSERT INTO Smartcards VALUES
  ('cccccccc-0000-0000-0000-000000000001', 2, 'SC-0001', NULL),
  ('cccccccc-0000-0000-0000-000000000002', 2, 'SC-0002', NULL);

-- Stamped 1 to 3.
INSERT INTO Profiles (pr_uuid, pr_profile_template_uuid, pr_status, pr_assigned_user_uuid, pr_sc_uuid) VALUES
  ('bbbbbbbb-0000-0000-0000-000000000001', 'aaaaaaaa-0000-0000-0000-000000000001', 1, '11111111-1111-1111-1111-111111111111', 'cccccccc-0000-0000-0000-000000000001'),
  ('bbbbbbbb-0000-0000-0000-000000000002', 'aaaaaaaa-0000-0000-0000-000000000001', 1, '22222222-2222-2222-2222-222222222222', 'cccccccc-0000-0000-0000-000000000002'),
  ('bbbbbbbb-0000-0000-0000-000000000003', 'aaaaaaaa-0000-0000-0000-000000000002', 0, '33333333-3333-3333-3333-333333333333', NULL);

-- Stamped 4 to 10; the requests in states 4, 8, 9 and 17 are left out of a full import.
INSERT INTO Requests (req_uuid, req_type, req_status, req_priority, req_target_user_uuid, req_profile_uuid, req_profile_template_uuid) VALUES
  ('dddddddd-0000-0000-0000-000000000001', 'Enroll', 1, 5, '11111111-1111-1111-1111-111111111111', 'bbbbbbbb-0000-0000-0000-000000000001', 'aaaaaaaa-0000-0000-0000-000000000001'),
  ('dddddddd-0000-0000-0000-000000000002', 'Renew', 2, 3, '22222222-2222-2222-2222-222222222222', 'bbbbbbbb-0000-0000-0000-000000000002', 'aaaaaaaa-0000-0000-0000-000000000001'),
  ('dddddddd-0000-0000-0000-000000000003', 'Duplicate', 4, 1, '22222222-2222-2222-2222-222222222222', 'bbbbbbbb-0000-0000-0000-000000000002', 'aaaaaaaa-0000-0000-0000-000000000001'),
  ('dddddddd-0000-0000-0000-000000000004', 'Suspend', 8, 1, '11111111-1111-1111-1111-111111111111', 'bbbbbbbb-0000-0000-0000-000000000001', 'aaaaaaaa-0000-0000-0000-000000000001'),
  ('dddddddd-0000-0000-0000-000000000005', 'Retire', 9, 1, '11111111-1111-1111-1111-111111111111', 'bbbbbbbb-0000-0000-0000-000000000001', 'aaaaaaaa-0000-0000-0000-000000000001'),
  ('dddddddd-0000-0000-0000-000000000006', 'Unblock', 17, 1, '22222222-2222-2222-2222-222222222222', 'bbbbbbbb-0000-0000-0000-000000000002', 'aaaaaaaa-0000-0000-0000-000000000001'),
  ('dddddddd-0000-0000-0000-000000000007', 'TempCardUnlinked', 3, 2, '44444444-4444-4444-4444-444444444444', 'bbbbbbbb-0000-0000-0000-000000000003', 'aaaaaaaa-0000-0000-0000-000000000002');
