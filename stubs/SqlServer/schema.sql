-- The stand-in SQL Server's database, for PostgreSQL: the tables, views, functions and
-- procedures that Repository's jobs use, in their plainest working form. The stand-in loads it
-- into a database that has no schema dbo yet. A stored procedure is a function of schema dbo,
-- called with named parameters; one that returns a single int gives the return code.
CREATE SCHEMA dbo;
SET search_path = dbo, pg_catalog, public;

-- What T-SQL gives and the given SQL relies on: ISNULL, which takes the first argument's type,
-- and SUM over int, which is int.
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION isnull(text, integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2::text)';
CREATE AGGREGATE sum(integer) (SFUNC = int4pl, STYPE = integer);

CREATE TABLE Systemoppsett (Selskap int, Innstilling text, Verdi text);
CREATE TABLE Arbeidstaker (Selskap int, AnsattNr text, Navn text, BrukerNavn text, UserLevel int, TID int);

-- Registers 2 to 9 and their values
CREATE TABLE twSystemoppsettRegister (Selskap int, Register int, Type text, Navn text, Sortering text);
CREATE TABLE RegisterFelt (Selskap int, Register int, Felt text, Navn text);
CREATE VIEW twRegisterFeltTab2 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 2;
CREATE VIEW twRegisterFeltTab3 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 3;
CREATE VIEW twRegisterFeltTab4 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 4;
CREATE VIEW twRegisterFeltTab5 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 5;
CREATE VIEW twRegisterFeltTab6 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 6;
CREATE VIEW twRegisterFeltTab7 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 7;
CREATE VIEW twRegisterFeltTab8 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 8;
CREATE VIEW twRegisterFeltTab9 AS SELECT Selskap, Felt, Navn FROM RegisterFelt WHERE Register = 9;
CREATE TABLE Tabelldefinisjon (TID int GENERATED ALWAYS AS IDENTITY, Selskap int, TabellNr int, Nr text, Navn text,
    Gruppe int DEFAULT 0, Aktiv smallint, VF1 text, VF2 text, VF3 text, VF4 text, VF5 text, VF6 text, VF7 text, VF8 text, VF9 text, VF10 text, VF11 text, VF12 text, VF13 text, VF14 text, VF15 text, VF16 text, VF17 text, VF18 text, VF19 text, VF20 text, VF21 text, VF22 text, VF23 text, VF24 text, VF25 text);
CREATE TABLE Tilgang (Selskap int, LogonNr text, Nr text, KanEndreStempling int, KanEndreFrvStempling int,
    KanAttestereEnkel int, KanAttestereDobbel int, KanAttestereTrippel int);
CREATE TABLE DagTyper (Selskap int, DagNr1900 int, DagType int, Ukedag int);

CREATE FUNCTION twTilgangFinnNrNavn(selskap int, ansattNr text, int, int, int) RETURNS TABLE (nr text, navn text)
LANGUAGE sql AS $$
    SELECT T.Nr, A.Navn FROM Tilgang T LEFT JOIN Arbeidstaker A ON A.Selskap = T.Selskap AND A.AnsattNr = T.Nr
    WHERE T.Selskap = $1 AND T.LogonNr = $2 ORDER BY T.Nr $$;

-- The register's values whose Nr or Navn holds search, sorted by SortCol ("column [ASC|DESC]"),
-- PageNo rows skipped and PageSize taken; TotalCount counts all that match.
CREATE FUNCTION TabGet(selskap int, register int, search text DEFAULT NULL, PageNo int DEFAULT 0, PageSize int DEFAULT NULL,
    SortCol text DEFAULT NULL)
RETURNS TABLE ("TID" int, "Nr" text, "Navn" text, "Aktiv" smallint, "VF1" text, "VF2" text, "VF3" text, "VF4" text, "VF5" text, "VF6" text, "VF7" text, "VF8" text, "VF9" text, "VF10" text, "VF11" text, "VF12" text, "VF13" text, "VF14" text, "VF15" text, "VF16" text, "VF17" text, "VF18" text, "VF19" text, "VF20" text, "VF21" text, "VF22" text, "VF23" text, "VF24" text, "VF25" text, "TotalCount" int)
LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY EXECUTE format('SELECT TID, Nr, Navn, Aktiv, VF1, VF2, VF3, VF4, VF5, VF6, VF7, VF8, VF9, VF10, VF11, VF12, VF13, VF14, VF15, VF16, VF17, VF18, VF19, VF20, VF21, VF22, VF23, VF24, VF25, (count(*) OVER ())::int
        FROM Tabelldefinisjon
        WHERE Selskap = $1 AND TabellNr = $2 AND Gruppe = 0
          AND ($3 IS NULL OR strpos(lower(Nr), lower($3)) > 0 OR strpos(lower(Navn), lower($3)) > 0)
        ORDER BY %I %s OFFSET $4 LIMIT $5',
        lower(coalesce(nullif(split_part(trim(SortCol), ' ', 1), ''), 'Nr')),
        CASE WHEN upper(split_part(trim(SortCol), ' ', 2)) = 'DESC' THEN 'DESC' ELSE 'ASC' END)
    USING selskap, register, search, PageNo, PageSize;
END $$;

CREATE FUNCTION twStemplingVerdikombinasjonTilgang(selskap int, register int, ansattNr text DEFAULT NULL,
    tab2 text DEFAULT NULL, tab3 text DEFAULT NULL, tab4 text DEFAULT NULL, tab5 text DEFAULT NULL, tab6 text DEFAULT NULL, tab7 text DEFAULT NULL, tab8 text DEFAULT NULL, tab9 text DEFAULT NULL, dagnr1900 int DEFAULT NULL, kl smallint DEFAULT NULL)
RETURNS TABLE ("TID" int, "Nr" text, "Navn" text, "Aktiv" smallint) LANGUAGE sql AS $$
    SELECT TID, Nr, Navn, Aktiv FROM Tabelldefinisjon
    WHERE Selskap = $1 AND TabellNr = $2 AND Gruppe = 0 AND Aktiv = 1 ORDER BY Nr $$;

CREATE FUNCTION twTabOpprettNy(selskap int, register int, Nr text, OpprettetAv text DEFAULT NULL) RETURNS int
LANGUAGE sql AS $$
    WITH ny AS (INSERT INTO Tabelldefinisjon (Selskap, TabellNr, Nr, Aktiv)
                SELECT $1, $2, $3, 1
                WHERE NOT EXISTS (SELECT 1 FROM Tabelldefinisjon WHERE Selskap = $1 AND TabellNr = $2 AND Nr = $3 AND Gruppe = 0)
                RETURNING 1)
    SELECT CASE WHEN EXISTS (SELECT 1 FROM ny) THEN 0 ELSE -1 END $$;

CREATE FUNCTION twTabLagre(selskap int, register int, Nr text, Navn text DEFAULT NULL, Aktiv boolean DEFAULT NULL,
    VF1 text DEFAULT NULL, VF2 text DEFAULT NULL, VF3 text DEFAULT NULL, VF4 text DEFAULT NULL, VF5 text DEFAULT NULL, VF6 text DEFAULT NULL, VF7 text DEFAULT NULL, VF8 text DEFAULT NULL, VF9 text DEFAULT NULL, VF10 text DEFAULT NULL, VF11 text DEFAULT NULL, VF12 text DEFAULT NULL, VF13 text DEFAULT NULL, VF14 text DEFAULT NULL, VF15 text DEFAULT NULL, VF16 text DEFAULT NULL, VF17 text DEFAULT NULL, VF18 text DEFAULT NULL, VF19 text DEFAULT NULL, VF20 text DEFAULT NULL, VF21 text DEFAULT NULL, VF22 text DEFAULT NULL, VF23 text DEFAULT NULL, VF24 text DEFAULT NULL, VF25 text DEFAULT NULL, LagretAv text DEFAULT NULL) RETURNS int
LANGUAGE sql AS $$
    WITH lagret AS (UPDATE Tabelldefinisjon SET Navn = $4, Aktiv = $5::int, VF1 = $6, VF2 = $7, VF3 = $8, VF4 = $9, VF5 = $10, VF6 = $11, VF7 = $12, VF8 = $13, VF9 = $14, VF10 = $15, VF11 = $16, VF12 = $17, VF13 = $18, VF14 = $19, VF15 = $20, VF16 = $21, VF17 = $22, VF18 = $23, VF19 = $24, VF20 = $25, VF21 = $26, VF22 = $27, VF23 = $28, VF24 = $29, VF25 = $30
                    WHERE Selskap = $1 AND TabellNr = $2 AND Nr = $3 AND Gruppe = 0 RETURNING 1)
    SELECT CASE WHEN EXISTS (SELECT 1 FROM lagret) THEN 0 ELSE -1 END $$;

CREATE FUNCTION twTabSlett(selskap int, register int, Nr text, SlettetAv text DEFAULT NULL) RETURNS int
LANGUAGE sql AS $$
    WITH slettet AS (DELETE FROM Tabelldefinisjon WHERE Selskap = $1 AND TabellNr = $2 AND Nr = $3 AND Gruppe = 0 RETURNING 1)
    SELECT CASE WHEN EXISTS (SELECT 1 FROM slettet) THEN 0 ELSE -1 END $$;

-- Time registrations
CREATE TABLE Sats (Selskap int, SatsNr int, SatsType int);
CREATE TABLE TerminalInput (Selskap int, InputLinjeNr int GENERATED ALWAYS AS IDENTITY, AnsattNr text, DagNr1900 int,
    TypeReg int, Bunt int, FraversKode text, AttestertAv text);
CREATE TABLE JobbTid (Selskap int, AnsattNr text, DagNr1900 int, SatsNr int, AntTimer int, AntMin int, ReferanseNr int,
    Tab2 text, Tab3 text, Tab4 text, Tab5 text, Tab6 text, Tab7 text, Tab8 text, Tab9 text);
CREATE TABLE StemplingKommentar (Selskap int, StemplingNr int, Kommentar text);
CREATE TABLE MonstringDag (Selskap int, AnsattNr text, DagNr1900 int, SatsNr int, AntTimer int, AntMin int, ReferanseNr int);
CREATE TABLE FlexiData (Selskap int, AnsattNr text, DagNr1900 int, SatsNr int, FlexTimer int, FlexMin int);
CREATE TABLE Tidskonto (Selskap int, AnsattNr text, DagNr1900 int, ArbeidetTid int);
CREATE TABLE twFrvKode (Selskap int, Nr text, Type int);
CREATE TABLE Saldo (Selskap int, AnsattNr text, Navn text, Tid int);

CREATE FUNCTION twTilgangFinnNrElementerAnsatt(selskap int, logonNr text)
RETURNS TABLE (nr text, kanendrestempling int, kanendrefrvstempling int, kanattestereenkel int, kanattesteredobbel int,
    kanattesteretrippel int)
LANGUAGE sql AS $$
    SELECT Nr, KanEndreStempling, KanEndreFrvStempling, KanAttestereEnkel, KanAttestereDobbel, KanAttestereTrippel
    FROM Tilgang WHERE Selskap = $1 AND LogonNr = $2 $$;

CREATE FUNCTION twSystemoppsettAttestasjon(selskap int, name text) RETURNS TABLE (id int) LANGUAGE sql AS $$
    SELECT CASE $2 WHEN 'Innlevering' THEN 1 WHEN 'Attestering' THEN 2 WHEN 'Godkjenning' THEN 3 END $$;

CREATE FUNCTION twStemplingAttestasjonStatus(InputLinjeNr int) RETURNS TABLE (id int) LANGUAGE sql AS $$
    SELECT CASE WHEN coalesce(AttestertAv, '') = '' THEN 0 ELSE (SELECT id FROM twSystemoppsettAttestasjon(Selskap, 'Attestering')) END
    FROM TerminalInput WHERE InputLinjeNr = $1 $$;

-- A right holds while the line has no approval step yet.
CREATE FUNCTION twAnsattStemplingKanEndre(line int, statusID int, rett int, TID int) RETURNS TABLE (kanendre int)
LANGUAGE sql AS 'SELECT CASE WHEN $2 = 0 THEN $3 ELSE 0 END';
CREATE FUNCTION twAnsattFrvStemplingKanEndre(bunt int, statusID int, rett int, TID int) RETURNS TABLE (kanendre int)
LANGUAGE sql AS 'SELECT CASE WHEN $2 = 0 THEN $3 ELSE 0 END';
CREATE FUNCTION twAnsattStemplingKanAttestereEnkel(rett int, statusID int, int) RETURNS TABLE (kan int)
LANGUAGE sql AS 'SELECT CASE WHEN $2 = 0 THEN $1 ELSE 0 END';
CREATE FUNCTION twAnsattStemplingKanAttestereDobbel(rett int, statusID int, int, int) RETURNS TABLE (kan int)
LANGUAGE sql AS 'SELECT CASE WHEN $2 = 0 THEN $1 ELSE 0 END';
CREATE FUNCTION twAnsattStemplingKanAttestereTrippel(rett int, statusID int, int, int, int) RETURNS TABLE (kan int)
LANGUAGE sql AS 'SELECT CASE WHEN $2 = 0 THEN $1 ELSE 0 END';

-- Without stemplingID a new terminal line and its JobbTid row; with it, that line's row changes.
CREATE FUNCTION twTimelisteLagreTid(selskap int, ansattNr text, dagNr1900 int, type text, tid int,
    tab2 text DEFAULT NULL, tab3 text DEFAULT NULL, tab4 text DEFAULT NULL, tab5 text DEFAULT NULL, tab6 text DEFAULT NULL, tab7 text DEFAULT NULL, tab8 text DEFAULT NULL, tab9 text DEFAULT NULL, stemplingID int DEFAULT NULL) RETURNS int
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    line int;
BEGIN
    IF $14 IS NULL THEN
        INSERT INTO TerminalInput (Selskap, AnsattNr, DagNr1900, TypeReg) VALUES ($1, $2, $3, 0) RETURNING InputLinjeNr INTO line;
        INSERT INTO JobbTid (Selskap, AnsattNr, DagNr1900, SatsNr, AntTimer, AntMin, ReferanseNr, Tab2, Tab3, Tab4, Tab5, Tab6, Tab7, Tab8, Tab9)
        VALUES ($1, $2, $3, $4::int, $5 / 60, $5 % 60, line, $6, $7, $8, $9, $10, $11, $12, $13);
        RETURN 0;
    END IF;
    UPDATE JobbTid SET SatsNr = $4::int, AntTimer = $5 / 60, AntMin = $5 % 60, Tab2 = $6, Tab3 = $7, Tab4 = $8, Tab5 = $9, Tab6 = $10, Tab7 = $11, Tab8 = $12, Tab9 = $13
    WHERE Selskap = $1 AND ReferanseNr = $14;
    RETURN CASE WHEN FOUND THEN 0 ELSE -1 END;
END $$;

CREATE FUNCTION twStemplingAttester(selskap int, stemplingID int DEFAULT NULL, attestertAv text DEFAULT NULL) RETURNS int
LANGUAGE sql AS $$
    WITH attestert AS (UPDATE TerminalInput SET AttestertAv = $3 WHERE Selskap = $1 AND InputLinjeNr = $2 RETURNING 1)
    SELECT CASE WHEN EXISTS (SELECT 1 FROM attestert) THEN 0 ELSE -1 END $$;

CREATE FUNCTION twSP2965(selskap int, ansattNr int) RETURNS TABLE ("Navn" text, "Tid" int) LANGUAGE sql AS $$
    SELECT Navn, Tid FROM Saldo WHERE Selskap = $1 AND AnsattNr = $2::text ORDER BY Navn $$;
