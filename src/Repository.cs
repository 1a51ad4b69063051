/*
 * Reads and writes time-registration data in SQL Server for the company held in a DbSession. Every
 * query or stored-procedure call is restricted to dbSession.selskap. Most methods open a fresh
 * connection from GetConnection, run one command, load table 0 of a DataSet and convert it with
 * ToListCollection, so no connection outlives a call. GetBruker resolves the logged-on user from
 * dbSession.bruker, and several methods call it first to get the AnsattNr that access checks and
 * attestation need. Register maintenance (CreateTab, UpdateTab, DeleteTab) writes to the register
 * in dbSession.tab, not one chosen by the caller, and reports each stored procedure's return value
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using RenvaRel.Models;

namespace RenvaRel
{
    /// <summary>
    /// Data-access layer bound to one DbSession; it keeps no connection or cache between calls, so
    /// each method stands alone apart from the session values it reads.
    /// </summary>
    public class Repository
    {
        /// <summary>
        /// Source of connectionString, the company number (selskap) applied to every query, the
        /// user name (bruker) used for lookup and audit parameters, and the register number (tab)
        /// used by the register-maintenance methods.
        /// </summary>
        DbSession dbSession;
        /// <summary>
        /// Static, so a single value is shared by every Repository instance and every thread in the
        /// process.
        /// </summary>
        public static string message;
        public Repository(DbSession _session)
        {
            this.dbSession = _session;
        }

        /// <summary>
        /// Returns a new, unopened connection each time; the caller opens it and disposes of it,
        /// usually through a using declaration.
        /// </summary>
        public SqlConnection GetConnection()
        {
            return new SqlConnection(dbSession.connectionString);
        }

        /// <summary>
        /// Looks up one Systemoppsett value for the session's company and wraps it with the
        /// requested name, so the caller always gets an object back, even when the lookup fails.
        /// </summary>
        public Models.Systemopppsett GetInstilling(string innstilling)
        {
            SqlConnection con = this.GetConnection();
            con.Open();
            // The setting name goes in as a parameter while the company number is appended to the
            // SQL text.
            SqlCommand command = new SqlCommand(" SELECT verdi FROM Systemoppsett WHERE innstilling= @innstilling AND Selskap = " +
                dbSession.selskap, con);
            // A null name is sent as an empty string so the command can run, but the returned
            // object still carries the original null in Instilling.
            command.Parameters.Add("innstilling", SqlDbType.VarChar).Value = innstilling ?? "";
            string verdi;
            try
            {
                // When no row matches, ExecuteScalar gives null and the cast leaves verdi null
                // rather than empty. Any exception, such as a non-string value failing the cast,
                // is swallowed and gives "".
                verdi = (string)command.ExecuteScalar();
            }
            catch
            {
                verdi = "";
            }
            con.Close();
            Models.Systemopppsett systemoppsett = new Models.Systemopppsett();
            systemoppsett.Instilling = innstilling;
            systemoppsett.verdi = verdi;
            return systemoppsett;
        }


        /// <summary>
        /// Runs twStemplingAttester for one stamping line, recording the logged-on user as
        /// attester, and returns the procedure's return value.
        /// </summary>
        public int StemplingAttester(int? stemplingID)
        {
            // GetBruker opens and closes its own connection before this method opens the one used
            // for the procedure.
            Bruker b = GetBruker();
            using SqlConnection con = GetConnection();

            SqlCommand com = new SqlCommand("twStemplingAttester", con);
            con.Open();
            com.CommandType = CommandType.StoredProcedure;
            // A ReturnValue parameter captures the procedure's RETURN code. It is readable only
            // after ExecuteNonQuery has completed.
            SqlParameter parameterFeilNr = com.Parameters.Add("RetVal", SqlDbType.Int);
            parameterFeilNr.Direction = ParameterDirection.ReturnValue;
            com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
            com.Parameters.Add("stemplingID", SqlDbType.Int).Value = stemplingID;
            com.Parameters.Add("attestertAv", SqlDbType.VarChar).Value = b.AnsattNr;
            com.ExecuteNonQuery();
            // The code is passed back unchanged; its meaning is defined by the procedure.
            int returValue = (int)parameterFeilNr.Value;
            con.Close();
            return returValue;
        }

        /// <summary>
        /// Saves one time registration through twTimelisteLagreTid, mapping every TReg field to a
        /// procedure parameter, and returns the procedure's return code.
        /// </summary>
        public int SaveTReg(TReg treg)
        {
            try
            {
                using SqlConnection con = GetConnection();

                SqlCommand com = new SqlCommand("twTimelisteLagreTid", con);
                con.Open();
                com.CommandType = CommandType.StoredProcedure;
                SqlParameter parameterFeilNr = com.Parameters.Add("RetVal", SqlDbType.Int);
                parameterFeilNr.Direction = ParameterDirection.ReturnValue;
                com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                com.Parameters.Add("ansattNr", SqlDbType.VarChar).Value = treg.AnsattNr;
                com.Parameters.Add("dagNr1900", SqlDbType.Int).Value = treg.DagNr1900;
                com.Parameters.Add("type", SqlDbType.VarChar).Value = treg.Type;
                // Tid is sent as SmallInt, so it must fit in -32768 to 32767 or the parameter
                // conversion fails when the command runs.
                com.Parameters.Add("tid", SqlDbType.SmallInt).Value = treg.Tid;
                com.Parameters.Add("tab2", SqlDbType.VarChar).Value = treg.Tab2;
                com.Parameters.Add("tab3", SqlDbType.VarChar).Value = treg.Tab3;
                com.Parameters.Add("tab4", SqlDbType.VarChar).Value = treg.Tab4;
                com.Parameters.Add("tab5", SqlDbType.VarChar).Value = treg.Tab5;
                com.Parameters.Add("tab6", SqlDbType.VarChar).Value = treg.Tab6;
                com.Parameters.Add("tab7", SqlDbType.VarChar).Value = treg.Tab7;
                com.Parameters.Add("tab8", SqlDbType.VarChar).Value = treg.Tab8;
                com.Parameters.Add("tab9", SqlDbType.VarChar).Value = treg.Tab9;
                com.Parameters.Add("stemplingID", SqlDbType.Int).Value = treg.StemplingID;
                com.ExecuteNonQuery();
                int returValue = (int)parameterFeilNr.Value;
                con.Close();
                return returValue;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Henter timereg.
        /// </summary>
        public List<TReg> GetTReg(string ansattNr, int fraDagNr1900, int tilDagNr1900)
        {
            // Returns the registrations of one employee between two day numbers (both ends
            // inclusive), only if the logged-on user has access to that employee. Each row also
            // carries flags saying whether the user may edit or attest it.
            try
            {
                using SqlConnection con = GetConnection();
                // The inner query yields one row per JobbTid entry with SatsType 2 or 3, adding
                // register names, comment and flags. The outer query groups identical lines and
                // turns hours and minutes into minutes: entries of 1 h 40 min and 0 h 35 min give
                // (1*60)+75 = 135. KanEndre is 0 when InnstillingGyldigPeriodeDagNr1900 is above 0
                // and the day is on or before it. Otherwise a table function decides, chosen by
                // TypeReg. KanAttestere is 1 if the single, double or triple attestation check
                // allows it. ErAttestert is 1 when AttestertAv is non-empty.
                String queryString = @"
SELECT ((SUM(AntTimer)*60)+SUM(AntMin)) AS Tid, DagNr1900, StemplingID, AnsattNr, Tab2, Tab3, Tab4, Tab5, Tab6, Tab7, Tab8, Tab9,
          Tab2Navn, Tab3Navn, Tab4Navn, Tab5Navn, Tab6Navn, Tab7Navn, Tab8Navn, Tab9Navn, Kommentar, KanEndre, KanAttestere, ErAttestert
FROM (SELECT ISNULL(T.AntTimer,0) AS AntTimer, ISNULL(T.AntMin,0) AS AntMin, T.DagNr1900, T.ReferanseNr AS StemplingID, T.AnsattNr, 
                     T.Tab2, T.Tab3, T.Tab4, T.Tab5, T.Tab6, T.Tab7, T.Tab8, T.Tab9,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab2 AND D.TabellNr = 2 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab2Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab3 AND D.TabellNr = 3 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab3Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab4 AND D.TabellNr = 4 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab4Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab5 AND D.TabellNr = 5 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab5Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab6 AND D.TabellNr = 6 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab6Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab7 AND D.TabellNr = 7 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab7Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab8 AND D.TabellNr = 8 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab8Navn,
                    (SELECT MAX(Navn) FROM Tabelldefinisjon D WHERE D.Nr = T.Tab9 AND D.TabellNr = 9 AND D.Selskap=@selskap AND Gruppe = 0) AS Tab9Navn,
                    (SELECT MAX(Kommentar) FROM StemplingKommentar WHERE StemplingKommentar.StemplingNr = T.ReferanseNr) AS Kommentar,
                    (CASE WHEN (GyldigPeriode.DagNr1900>0 AND S.DagNr1900<=GyldigPeriode.DagNr1900)
                             THEN 0
                              ELSE CASE WHEN (S.TypeReg IN (1,2,3)) 
                                                THEN (SELECT KanEndre FROM dbo.twAnsattFrvStemplingKanEndre(S.Bunt,SAS.ID,TA.KanEndreFrvStempling,AL.TID))
                                               ELSE (SELECT KanEndre FROM dbo.twAnsattStemplingKanEndre(S.InputLinjeNr,SAS.ID,TA.KanEndreStempling,AL.TID))
                                        END
                              END
                    ) AS KanEndre,
                    (CASE WHEN (KAE.Kan=1) THEN 1
                              WHEN (KAD.Kan=1) THEN 1
                              WHEN (KAT.Kan=1) THEN 1
                              ELSE 0
                      END
                    ) AS KanAttestere,
                                  (CASE WHEN ISNULL(S.AttestertAv,'')<>'' THEN 1 ELSE 0 END) AS ErAttestert
         FROM JobbTid T
         INNER JOIN Sats L ON L.Selskap=T.Selskap AND L.SatsNr=T.SatsNr
         INNER JOIN TerminalInput S ON S.Selskap=T.Selskap AND S.InputLinjeNr=T.ReferanseNr
         INNER MERGE JOIN dbo.twTilgangFinnNrElementerAnsatt(@selskap,@logonNr) TA ON TA.Nr=S.AnsattNr
         CROSS APPLY (SELECT (CASE WHEN (@logonNr='-1') THEN -1 ELSE (SELECT TID FROM Arbeidstaker WHERE (Selskap=@selskap AND AnsattNr=@logonNr)) END) TID) AS AL
         CROSS APPLY (SELECT CAST(ISNULL(MAX(Verdi),0) as int) DagNr1900 FROM Systemoppsett WHERE (Selskap=@selskap AND Innstilling='InnstillingGyldigPeriodeDagNr1900')) AS GyldigPeriode
         CROSS APPLY dbo.twStemplingAttestasjonStatus(S.InputLinjeNr) AS SAS
         CROSS JOIN dbo.twSystemoppsettAttestasjon(@selskap,'Godkjenning') AS SAG
         CROSS JOIN dbo.twSystemoppsettAttestasjon(@selskap,'Innlevering') AS SAI
         CROSS JOIN dbo.twSystemoppsettAttestasjon(@selskap,'Attestering') AS SAA
         CROSS APPLY (SELECT Kan FROM dbo.twAnsattStemplingKanAttestereEnkel(TA.KanAttestereEnkel,SAS.ID, SAI.ID)) AS KAE
         CROSS APPLY (SELECT Kan FROM dbo.twAnsattStemplingKanAttestereDobbel(TA.KanAttestereDobbel,SAS.ID, SAI.ID, SAA.ID)) AS KAD
         CROSS APPLY (SELECT Kan FROM dbo.twAnsattStemplingKanAttestereTrippel(TA.KanAttestereTrippel, SAS.ID, SAI.ID, SAA.ID, SAG.ID)) AS KAT
         WHERE (T.Selskap=@selskap AND T.AnsattNr=@ansattnr AND T.DagNr1900 BETWEEN @fraDagNr1900 AND @tilDagNr1900 AND L.SatsType IN (2,3))
       ) Detaljer
GROUP BY DagNr1900, StemplingID, AnsattNr, Tab2, Tab3, Tab4, Tab5, Tab6, Tab7, Tab8, Tab9, Tab2Navn, Tab3Navn, Tab4Navn, Tab5Navn, Tab6Navn, Tab7Navn, Tab8Navn, Tab9Navn, Kommentar, KanEndre, KanAttestere, ErAttestert
ORDER BY DagNr1900, StemplingID, AnsattNr, Tab2, Tab3, Tab4, Tab5, Tab6, Tab7, Tab8, Tab9, Tab2Navn, Tab3Navn, Tab4Navn, Tab5Navn, Tab6Navn, Tab7Navn, Tab8Navn, Tab9Navn, Kommentar, KanEndre, KanAttestere, ErAttestert
               ";
                SqlCommand com = new SqlCommand(queryString, con)
                {
                    CommandType = CommandType.Text
                };
                com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                com.Parameters.Add("ansattnr", SqlDbType.VarChar).Value = ansattNr;
                // The logged-on user's AnsattNr feeds the access function and the TID lookup; an
                // AnsattNr of '-1' makes the query use TID -1 instead of reading Arbeidstaker.
                com.Parameters.Add("logonNr", SqlDbType.VarChar).Value = GetBruker().AnsattNr;
                com.Parameters.Add("fraDagNr1900", SqlDbType.Int).Value = fraDagNr1900;
                com.Parameters.Add("tilDagNr1900", SqlDbType.Int).Value = tilDagNr1900;
                SqlDataAdapter dataAdapter = new SqlDataAdapter(com);
                con.Open();
                System.Data.DataSet ds = new DataSet();
                // The connection is already open, so Fill leaves it open and the explicit Close
                // (and the using disposal) ends it.
                dataAdapter.Fill(ds);
                dataAdapter.Dispose();
                DataTable dt = ds.Tables[0];
                con.Close();

                return dt.ToListCollection<TReg>();
            }
            catch (SqlException e)
            {
                // SQL errors are written to the console and then thrown on, so callers still see
                // them.
                System.Console.WriteLine(e.Errors);
                throw e;
            }

        }

        /// <summary>
        /// Lagrer kommentar for stempling
        /// </summary>
        public void UpdateStemplingKommentar(StemplingKommentar sk)
        {
            // Replaces the comment of one stamping line: every existing comment for it is deleted,
            // then the new text is inserted. The two statements run on the same connection with no
            // transaction around them.
            try
            {

                using SqlConnection con = GetConnection();

                con.Open();

                // Removes all rows for the line, so at most one comment remains after the insert,
                // whatever existed before.
                SqlCommand cmd = new SqlCommand(@"
			    DELETE FROM StemplingKommentar WHERE Selskap = @selskap AND StemplingNr = @stemplingID
                   ", con);

                cmd.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                cmd.Parameters.Add("stemplingID", SqlDbType.Int).Value = sk.StemplingID;

                cmd.ExecuteNonQuery();

                // The insert runs only if the stamping line exists in TerminalInput for the
                // company. For an unknown StemplingID the delete still happens and nothing is
                // inserted, so the line ends up with no comment.
                SqlCommand comInsertKommentar = new SqlCommand(@"
			    INSERT INTO StemplingKommentar (Selskap, StemplingNr, Kommentar)   
			    SELECT @selskap, @stemplingID, @kommentar
			    WHERE EXISTS (SELECT 1 FROM TerminalInput WHERE Selskap = @selskap AND InputLinjeNr = @stemplingID)
                   ", con);

                comInsertKommentar.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                comInsertKommentar.Parameters.Add("kommentar", SqlDbType.VarChar).Value = sk.Kommentar;
                comInsertKommentar.Parameters.Add("stemplingID", SqlDbType.Int).Value = sk.StemplingID;


                // An empty Kommentar is still stored as a row; only a missing TerminalInput line
                // prevents the insert.
                comInsertKommentar.ExecuteNonQuery();

                con.Close();

            }
            catch (SqlException e)
            {
                System.Console.WriteLine(e.Errors);
                throw e;
            }

        }

        /// <summary>
        /// Henter arbeidet tid per dag
        /// </summary>
        public List<TWork> GetTWork(string ansattNr, int fraDagNr1900, int tilDagNr1900)
        {
            // Returns worked minutes per day for one employee over an inclusive day range, ordered
            // by day, and converts the rows to TWork objects.
            try
            {
                using SqlConnection con = GetConnection();
                // Worked time per day is the sum of three sources joined with UNION ALL. The first
                // is MonstringDag with SatsType 2 or 3, leaving out terminal lines of TypeReg 1 to
                // 3 unless their absence code has type 4. The second is FlexiData with SatsNr
                // 1000. The third is Tidskonto.ArbeidetTid. For example 450 + 30 + 0 gives Tid 480
                // for that day. Days with no rows in any source are absent from the list, not
                // returned as 0.
                String queryString = @"
SELECT SUM(Tid) AS Tid, DagNr1900
FROM
    (SELECT ISNULL(((SUM(T.AntTimer)*60)+SUM(T.AntMin)),0) AS Tid, T.DagNr1900
     FROM MonstringDag T
     INNER JOIN Sats S ON S.Selskap=T.Selskap AND S.SatsNr= T.SatsNr
     WHERE (T.Selskap= @selskap AND T.AnsattNr= @ansattNr AND T.DagNr1900 BETWEEN @fraDagNr1900 AND @tilDagNr1900 AND S.SatsType IN (2,3) AND
              T.ReferanseNr NOT IN (SELECT InputLinjeNr
                                    FROM TerminalInput
                                    WHERE (Selskap= T.Selskap AND AnsattNr = T.AnsattNr AND DagNr1900 = T.DagNr1900 AND
                                           TypeReg IN (1,2,3)) AND
                                           (FraversKode NOT IN (SELECT Nr FROM twFrvKode WHERE (Selskap= @selskap AND Type = 4)))
										)
		   )
	 GROUP BY T.DagNr1900
     UNION ALL
     SELECT ISNULL(((SUM(FlexTimer)*60)+SUM(FlexMin)),0) AS Tid, DagNr1900
     FROM FlexiData
     WHERE(Selskap= @selskap AND AnsattNr = @ansattNr AND DagNr1900 BETWEEN @fraDagNr1900 AND @tilDagNr1900 AND SatsNr = 1000)
     GROUP BY DagNr1900
     UNION ALL
     SELECT ISNULL(SUM(ArbeidetTid),0) AS Tid, DagNr1900
     FROM Tidskonto
     WHERE(Selskap= @selskap AND AnsattNr = @ansattNr AND DagNr1900 BETWEEN @fraDagNr1900 AND @tilDagNr1900)
     GROUP BY DagNr1900
	) AS Detaljer
GROUP BY DagNr1900
ORDER BY DagNr1900
               ";
                SqlCommand com = new SqlCommand(queryString, con)
                {
                    CommandType = CommandType.Text
                };
                com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                // The SQL refers to @ansattNr while the parameter is added as "ansattnr"; the two
                // are matched by name when the command runs.
                com.Parameters.Add("ansattnr", SqlDbType.VarChar).Value = ansattNr;
                com.Parameters.Add("fraDagNr1900", SqlDbType.Int).Value = fraDagNr1900;
                com.Parameters.Add("tilDagNr1900", SqlDbType.Int).Value = tilDagNr1900;
                SqlDataAdapter dataAdapter = new SqlDataAdapter(com);
                con.Open();
                System.Data.DataSet ds = new DataSet();
                dataAdapter.Fill(ds);
                dataAdapter.Dispose();
                DataTable dt = ds.Tables[0];
                con.Close();

                return dt.ToListCollection<TWork>();
            }
            catch (SqlException e)
            {
                System.Console.WriteLine(e.Errors);
                throw e;
            }

        }

        /// <summary>
        /// Lists the field names and labels of one register's field table. The table name is built
        /// from the register number, e.g. tab 4 reads twRegisterFeltTab4. Only Nr, Navn and fields
        /// whose names start with VF are returned.
        /// </summary>
        public List<TabFelt> GetFelt(int tab)
        {
            using SqlConnection con = GetConnection();
            // The table name cannot be a SQL parameter, so tab and the company number are
            // concatenated into the text. Because tab is an int, only a numeric suffix can be
            // appended.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(new SqlCommand("SELECT Felt, Navn FROM twRegisterFeltTab" + tab.ToString() + " WHERE Selskap=" + dbSession.selskap + "AND ( Felt IN ('Nr','Navn') OR Felt LIKE 'VF%' )", con)
            {
                CommandType = CommandType.Text
            });
            con.Open();
            System.Data.DataSet ds = new DataSet();
            dataAdapter.Fill(ds);
            dataAdapter.Dispose();
            DataTable dt = ds.Tables[0];
            con.Close();

            return dt.ToListCollection<TabFelt>();
        }
        /// <summary>
        /// Finds the Arbeidstaker row for the session's user name in the session's company and
        /// returns its AnsattNr and UserLevel.
        /// </summary>
        public Bruker GetBruker()
        {
            try
            {
                using SqlConnection con = this.GetConnection();
                // The user name is passed as a parameter; the company number is concatenated.
                SqlCommand com = new SqlCommand("SELECT AnsattNr, UserLevel FROM Arbeidstaker " +
                                                 " WHERE BrukerNavn =  @brukerNavn" +
                                                 " AND Selskap=" + dbSession.selskap, con)
                {
                    CommandType = CommandType.Text
                };
                SqlDataAdapter dataAdapter = new SqlDataAdapter(com);
                com.Parameters.Add("brukerNavn", SqlDbType.VarChar).Value = dbSession.bruker;
                con.Open();
                System.Data.DataSet ds = new DataSet();
                dataAdapter.Fill(ds);
                dataAdapter.Dispose();
                DataTable dt = ds.Tables[0];
                con.Close();
                List<Bruker> bruker = dt.ToListCollection<Bruker>();
                // With several matches the first row wins; with none a new, empty Bruker is
                // returned instead of null, so callers can read AnsattNr without a null check on
                // the object.
                return (bruker.Count > 0 ? bruker[0] : new Bruker());

            }
            catch (System.Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Maps an access profile number to its 'Data' access setting for the company, returning -1
        /// when it cannot be read.
        /// </summary>
        private int GetTilgangData(int tilgangsprofilDef)
        {
            // Profile 10 returns 4 without touching the database.
            if (tilgangsprofilDef == 10)
            {
                // Spesialtilgang
                return 4;
            }

            SqlConnection con = this.GetConnection();
            con.Open();
            SqlCommand command = new SqlCommand(" SELECT innstilling FROM TilgangsprofilDef WHERE nr= " +
                                                tilgangsprofilDef.ToString() + " AND Funksjon='Data' AND Selskap = " +
                                                dbSession.selskap, con);
            int tilgang;
            try
            {
                // A missing row gives null from ExecuteScalar, and unboxing null to int throws,
                // which the catch turns into -1. A non-int column value also ends in -1.
                tilgang = (int)command.ExecuteScalar();
            }
            catch
            {
                tilgang = -1;
            }
            con.Close();
            return tilgang;
        }


        /// <summary>
        /// Returns the day type and weekday for each day number in the inclusive range for the
        /// company. Days with no DagTyper row are absent from the list.
        /// </summary>
        public List<DagTypeDto> GetDagType(int fraDagNr1900, int tilDagNr1900)
        {
            using SqlConnection con = this.GetConnection();
            SqlDataAdapter dataAdapter = new SqlDataAdapter(new SqlCommand(@"SELECT DagNr1900, DagType, Ukedag 
                                                     FROM DagTyper 
                                                     WHERE DagNr1900 BETWEEN  @fraDagNr1900
                            AND @tilDagNr1900
                           AND Selskap = @selskap"
                , con)
            {
                CommandType = CommandType.Text
            });
            // All three values are parameters and are attached through the adapter's SelectCommand
            // before Fill runs it.
            dataAdapter.SelectCommand.Parameters.Add("fraDagNr1900", SqlDbType.Int).Value = fraDagNr1900;
            dataAdapter.SelectCommand.Parameters.Add("tilDagNr1900", SqlDbType.Int).Value = tilDagNr1900;
            dataAdapter.SelectCommand.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
            con.Open();
            System.Data.DataSet ds = new DataSet();
            dataAdapter.Fill(ds);
            dataAdapter.Dispose();
            DataTable dt = ds.Tables[0];
            con.Close();

            return dt.ToListCollection<DagTypeDto>();
        }


        /// <summary>
        /// Returns number and name of the employees the logged-on user can reach, as computed by
        /// twTilgangFinnNrNavn.
        /// </summary>
        public List<STab> GetAnsatte()
        {
            Bruker bruker = this.GetBruker();
            using SqlConnection con = this.GetConnection();

            // The company number is concatenated into the function call; the user's AnsattNr is a
            // parameter, and the three literal 1 arguments are passed as they stand.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(new SqlCommand(@"SELECT Nr, Navn FROM twTilgangFinnNrNavn(" + dbSession.selskap + ", @ansattNr, 1,1,1)"
                                                                            , con)
            {
                CommandType = CommandType.Text
            });
            // When no user was found, AnsattNr may be null, and then an empty string is sent so
            // the function still runs.
            dataAdapter.SelectCommand.Parameters.Add("ansattNr", SqlDbType.VarChar).Value = bruker.AnsattNr ?? "";

            con.Open();
            System.Data.DataSet ds = new DataSet();
            dataAdapter.Fill(ds);
            dataAdapter.Dispose();
            DataTable dt = ds.Tables[0];
            con.Close();

            return dt.ToListCollection<STab>();
        }
        /// <summary>
        /// Returns registers 2 to 9 with names cut to 25 characters, optionally narrowed to the
        /// ones listed in the TimeFordelingTabListe setting.
        /// </summary>
        public List<TabRegister> GetTabRegister()
        {
            try
            {
                using SqlConnection con = this.GetConnection();
                SqlDataAdapter dataAdapter = new SqlDataAdapter(new SqlCommand("SELECT Register, Type, SUBSTRING(Navn,1,25) AS Navn, Sortering" +
                                                                                " FROM twSystemoppsettRegister " +
                                                                                " WHERE Selskap=" + dbSession.selskap +
                                                                                "AND Register BETWEEN 2 AND 9", con)
                {
                    CommandType = CommandType.Text
                });
                // The connection is opened before Fill so it stays open for the second command
                // further down, which needs an open connection to run ExecuteScalar.
                con.Open();
                System.Data.DataSet ds = new DataSet();
                dataAdapter.Fill(ds);
                dataAdapter.Dispose();
                List<TabRegister> lst = ds.Tables[0].ToListCollection<TabRegister>();
                // IsNull turns a NULL value into '', and a missing row makes obj null. Both cases
                // give an empty string, which means no filtering.
                object obj = new SqlCommand("SELECT IsNull(Verdi,'') FROM Systemoppsett WHERE Innstilling = 'TimeFordelingTabListe' AND Selskap = " + dbSession.selskap, con).ExecuteScalar();
                string aListStr = (obj != null) ? obj.ToString() : "";
                if (aListStr.Length > 0)
                {
                    // Spaces are stripped and the list is split on commas: "2, 4,7" becomes
                    // ["2","4","7"].
                    string[] aTab = System.Text.RegularExpressions.Regex.Replace(aListStr, " ", "").Split(',');
                    // Keeps a register only if its number, as text, equals one entry exactly. With
                    // the list above, registers 2, 4 and 7 remain; an entry such as "04" would
                    // match nothing.
                    lst.RemoveAll(t => !aTab.Contains(t.Register.ToString()));
                }

                con.Close();
                return lst;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Runs twSP2965 for the company and one employee and converts the first result set into
        /// Saldo rows.
        /// </summary>
        public List<Saldo> GetSaldo(string userId)
        {
            using SqlConnection con = this.GetConnection();
            SqlCommand com = new SqlCommand("twSP2965", con)
            {
                CommandType = CommandType.StoredProcedure
            };
            con.Open();
            com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
            // userId is a string but the parameter is Int, so the value must be numeric text;
            // otherwise the conversion fails when the command executes.
            com.Parameters.Add("ansattNr", SqlDbType.Int).Value = userId;
            SqlDataAdapter dataAdapter = new SqlDataAdapter(com);
            System.Data.DataSet ds = new DataSet();
            dataAdapter.Fill(ds);
            dataAdapter.Dispose();
            DataTable dt = ds.Tables[0];
            con.Close();
            return dt.ToListCollection<Saldo>();
        }

        /// <summary>
        /// Fetches one page of a register's entries through TabGet and also returns, through
        /// totalcount, the count that the procedure reports in its TotalCount column.
        /// </summary>
        public List<Tab> GetTab(int register, string filter, int startIndex, int count, string sorting, out int totalcount)
        {
            using SqlConnection con = this.GetConnection();
            SqlCommand com = new SqlCommand("TabGet", con)
            {
                CommandType = CommandType.StoredProcedure
            };
            com.Parameters.Add("RetVal", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
            com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
            com.Parameters.Add("register", SqlDbType.Int).Value = register;
            com.Parameters.Add("search", SqlDbType.VarChar).Value = filter;
            // startIndex goes in as PageNo and count as PageSize; how they select rows is decided
            // by TabGet.
            com.Parameters.Add("PageNo", SqlDbType.Int).Value = startIndex;
            com.Parameters.Add("PageSize", SqlDbType.Int).Value = count;
            com.Parameters.Add("SortCol", SqlDbType.VarChar).Value = sorting;
            SqlDataAdapter dataAdapter = new SqlDataAdapter(com);
            con.Open();
            System.Data.DataSet ds = new DataSet();
            dataAdapter.Fill(ds);
            dataAdapter.Dispose();
            DataTable dt = ds.Tables[0];
            // An empty page gives totalcount 0, because there is no row to read TotalCount from.
            totalcount = 0;
            if (dt.Rows.Count > 0)
            {
                // The total is read from the first row only, so the procedure must return the same
                // TotalCount on each row and type it as int, or the cast fails.
                totalcount = (int)dt.Rows[0]["TotalCount"];
            }
            con.Close();
            return dt.ToListCollection<Tab>();
        }

        /// <summary>
        /// Lists the entries of one register that are allowed for an employee given the current
        /// values t2 to t9, using twStemplingVerdikombinasjonTilgang.
        /// </summary>
        public List<Tab> GetFTab(int register, string ansattNr, string t2, string t3, string t4, string t5, string t6, string t7, string t8, string t9)
        {
            try
            {
                using SqlConnection con = this.GetConnection();
                SqlCommand com = new SqlCommand("twStemplingVerdikombinasjonTilgang", con)
                {
                    CommandType = CommandType.StoredProcedure
                };
                com.Parameters.Add("RetVal", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                com.Parameters.Add("register", SqlDbType.Int).Value = register;
                com.Parameters.Add("ansattNr", SqlDbType.VarChar).Value = ansattNr;
                com.Parameters.Add("tab2", SqlDbType.VarChar).Value = t2;
                com.Parameters.Add("tab3", SqlDbType.VarChar).Value = t3;
                com.Parameters.Add("tab4", SqlDbType.VarChar).Value = t4;
                com.Parameters.Add("tab5", SqlDbType.VarChar).Value = t5;
                com.Parameters.Add("tab6", SqlDbType.VarChar).Value = t6;
                com.Parameters.Add("tab7", SqlDbType.VarChar).Value = t7;
                com.Parameters.Add("tab8", SqlDbType.VarChar).Value = t8;
                com.Parameters.Add("tab9", SqlDbType.VarChar).Value = t9;
                // The day and time arguments are always sent as SQL NULL by this method.
                com.Parameters.Add("dagnr1900", SqlDbType.Int).Value = System.DBNull.Value;
                com.Parameters.Add("kl", SqlDbType.SmallInt).Value = System.DBNull.Value;
                SqlDataAdapter dataAdapter = new SqlDataAdapter(com);
                con.Open();
                System.Data.DataSet ds = new DataSet();
                dataAdapter.Fill(ds);
                dataAdapter.Dispose();
                DataTable dt = ds.Tables[0];
                con.Close();
                return dt.ToListCollection<Tab>();
            }
            catch (SqlException e)
            {
                System.Console.WriteLine(e.Errors);
                throw e;
            }
        }

        /// <summary>
        /// Creates a register entry in two steps. twTabOpprettNy creates the number, then UpdateTab
        /// stores the remaining fields. The result is the creation code if that is negative,
        /// otherwise UpdateTab's code.
        /// </summary>
        public int CreateTab(Tab tab)
        {
            try
            {
                using SqlConnection con = GetConnection();
                SqlCommand com = new SqlCommand("twTabOpprettNy", con);
                con.Open();
                com.CommandType = CommandType.StoredProcedure;
                SqlParameter parameterFeilNr = com.Parameters.Add("RetVal", SqlDbType.Int);
                parameterFeilNr.Direction = ParameterDirection.ReturnValue;

                com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
                // The register comes from dbSession.tab, not from the Tab object, so the session
                // must point at the intended register before the call.
                com.Parameters.Add("register", SqlDbType.Int).Value = dbSession.tab;
                com.Parameters.Add("Nr", SqlDbType.VarChar).Value = tab.Nr;
                com.Parameters.Add("OpprettetAv", SqlDbType.VarChar).Value = dbSession.bruker;
                com.ExecuteNonQuery();
                int returValue = (int)parameterFeilNr.Value;
                con.Close();
                // A negative return code stops the method before the update is attempted and is
                // handed straight back.
                if (returValue < 0)
                {
                    return returValue;
                }

                // Blocks the calling thread for 50 ms between the create and the update calls.
                Thread.Sleep(50);
                return UpdateTab(tab);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves every field of a register entry through twTabLagre, with the session user as
        /// LagretAv, and returns the procedure's return code.
        /// </summary>
        public int UpdateTab(Tab tab)
        {
            using SqlConnection con = GetConnection();
            SqlCommand updateCommand = new SqlCommand("twTabLagre", con);
            con.Open();

            updateCommand.CommandType = CommandType.StoredProcedure;
            SqlParameter parameterFeilNr = updateCommand.Parameters.Add("RetVal", SqlDbType.Int);
            parameterFeilNr.Direction = ParameterDirection.ReturnValue;
            // The RetVal parameter is added before the data parameters, and the audit user is
            // added after them.
            AddTabParams(tab, updateCommand);
            updateCommand.Parameters.Add("LagretAv", SqlDbType.VarChar).Value = dbSession.bruker;
            updateCommand.ExecuteNonQuery();
            int returValue = (int)parameterFeilNr.Value;
            con.Close();
            return returValue;
        }

        /// <summary>
        /// Deletes one entry, identified by Nr, from the session's register through twTabSlett and
        /// returns the procedure's return code; the session user is passed as SlettetAv.
        /// </summary>
        public int DeleteTab(string Nr)
        {
            using SqlConnection con = GetConnection();
            SqlCommand com = new SqlCommand("twTabSlett", con);
            con.Open();
            com.CommandType = CommandType.StoredProcedure;
            SqlParameter parameterFeilNr = com.Parameters.Add("RetVal", SqlDbType.Int);
            parameterFeilNr.Direction = ParameterDirection.ReturnValue;

            com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
            // dbSession.tab is cast to short for the SmallInt parameter; in the default unchecked
            // context a value outside the short range wraps instead of failing.
            com.Parameters.Add("register", SqlDbType.SmallInt).Value = (short)dbSession.tab;
            com.Parameters.Add("Nr", SqlDbType.VarChar).Value = Nr;
            com.Parameters.Add("SlettetAv", SqlDbType.VarChar).Value = dbSession.bruker;
            com.ExecuteNonQuery();
            int returValue = (int)parameterFeilNr.Value;
            con.Close();
            return returValue;
        }

        /// <summary>
        /// Adds the company, register, key, name, active flag and VF1 to VF25 parameters that
        /// twTabLagre expects to the given command.
        /// </summary>
        private void AddTabParams(Tab tab, SqlCommand com)
        {
            com.Parameters.Add("selskap", SqlDbType.Int).Value = dbSession.selskap;
            // The register comes from the session, as in CreateTab and DeleteTab, so every
            // register operation uses the same register.
            com.Parameters.Add("register", SqlDbType.SmallInt).Value = (short)dbSession.tab;
            com.Parameters.Add("Nr", SqlDbType.VarChar).Value = tab.Nr;
            com.Parameters.Add("Navn", SqlDbType.VarChar).Value = tab.Navn;
            // Only an Aktiv value of exactly 1 is stored as true; 0, 2 or any other number is
            // stored as false.
            com.Parameters.Add("Aktiv", SqlDbType.Bit).Value = (tab.Aktiv == 1) ? (1) : (0);
            com.Parameters.Add("VF1", SqlDbType.VarChar).Value = tab.VF1;
            com.Parameters.Add("VF2", SqlDbType.VarChar).Value = tab.VF2;
            com.Parameters.Add("VF3", SqlDbType.VarChar).Value = tab.VF3;
            com.Parameters.Add("VF4", SqlDbType.VarChar).Value = tab.VF4;
            com.Parameters.Add("VF5", SqlDbType.VarChar).Value = tab.VF5;
            com.Parameters.Add("VF6", SqlDbType.VarChar).Value = tab.VF6;
            com.Parameters.Add("VF7", SqlDbType.VarChar).Value = tab.VF7;
            com.Parameters.Add("VF8", SqlDbType.VarChar).Value = tab.VF8;
            com.Parameters.Add("VF9", SqlDbType.VarChar).Value = tab.VF9;
            com.Parameters.Add("VF10", SqlDbType.VarChar).Value = tab.VF10;
            com.Parameters.Add("VF11", SqlDbType.VarChar).Value = tab.VF11;
            com.Parameters.Add("VF12", SqlDbType.VarChar).Value = tab.VF12;
            com.Parameters.Add("VF13", SqlDbType.VarChar).Value = tab.VF13;
            com.Parameters.Add("VF14", SqlDbType.VarChar).Value = tab.VF14;
            com.Parameters.Add("VF15", SqlDbType.VarChar).Value = tab.VF15;
            com.Parameters.Add("VF16", SqlDbType.VarChar).Value = tab.VF16;
            com.Parameters.Add("VF17", SqlDbType.VarChar).Value = tab.VF17;
            com.Parameters.Add("VF18", SqlDbType.VarChar).Value = tab.VF18;
            com.Parameters.Add("VF19", SqlDbType.VarChar).Value = tab.VF19;
            com.Parameters.Add("VF20", SqlDbType.VarChar).Value = tab.VF20;
            com.Parameters.Add("VF21", SqlDbType.VarChar).Value = tab.VF21;
            com.Parameters.Add("VF22", SqlDbType.VarChar).Value = tab.VF22;
            com.Parameters.Add("VF23", SqlDbType.VarChar).Value = tab.VF23;
            com.Parameters.Add("VF24", SqlDbType.VarChar).Value = tab.VF24;
            com.Parameters.Add("VF25", SqlDbType.VarChar).Value = tab.VF25;
        }
    }
}
