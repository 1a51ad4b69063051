/*
 * Exercises saving, reading, approving and commenting time registrations, and reading worked time
 * and balances, each test under its own company, 20 to 26. Most tests seed one employee through
 * Employee and read back through GetTReg for the single day Dag only, so each assertion sees just
 * that day's rows.
 */
using System.Linq;
using RenvaRel;
using Xunit;

[Collection("StandIn")]
public class TimeRegistrationTests
{
    /// <summary>
    /// One day number for every registration; it lies after the default valid-period setting of 0,
    /// so registrations stay changeable.
    /// </summary>
    const int Dag = 45000;
    readonly StandIn db;

    public TimeRegistrationTests(StandIn db) => this.db = db;

    /// <summary>Employee 1 ("ola"), who may change and approve his own time, a time rate and a project.</summary>
    Repository Employee(int selskap, int? gyldigPeriode = 0)
    {
        db.Sql("INSERT INTO Arbeidstaker (Selskap, AnsattNr, Navn, BrukerNavn, TID) VALUES ($1, '1', 'Ola', 'ola', 5)", selskap);
        db.Sql("INSERT INTO Tilgang VALUES ($1, '1', '1', 1, 1, 1, 0, 0)", selskap);
        db.Sql("INSERT INTO Sats VALUES ($1, 10, 2)", selskap);
        if (gyldigPeriode != null)
            db.Sql("INSERT INTO Systemoppsett VALUES ($1, 'InnstillingGyldigPeriodeDagNr1900', $2)", selskap, gyldigPeriode.ToString());
        db.Sql("INSERT INTO Tabelldefinisjon (Selskap, TabellNr, Nr, Navn, Aktiv) VALUES ($1, 2, 'P1', 'Prosjekt 1', 1)", selskap);
        return db.Repository(selskap);
    }

    /// <summary>
    /// A registration for employee 1 on Dag with type 10 and project P1; a null stemplingID asks
    /// for a new stamping, an existing one changes it.
    /// </summary>
    static TReg Registration(int tid, int? stemplingID = null) =>
        new TReg { AnsattNr = "1", DagNr1900 = Dag, Type = "10", Tid = tid, Tab2 = "P1", StemplingID = stemplingID };

    [Fact]
    public void SaveTReg_then_GetTReg_reads_the_registration_back_and_a_second_save_changes_it()
    {
        var repository = Employee(20);
        Assert.Equal(0, repository.SaveTReg(Registration(150)));
        TReg saved = Assert.Single(repository.GetTReg("1", Dag, Dag));
        // Tab2Navn is filled from the register value, and a fresh registration is changeable and
        // not yet approved.
        Assert.Equal((150, "P1", "Prosjekt 1", 1, 0), (saved.Tid, saved.Tab2, saved.Tab2Navn, saved.KanEndre, saved.ErAttestert));

        // Saving again with the returned StemplingID updates that row in place: one row remains,
        // with the same ID and the new Tid.
        Assert.Equal(0, repository.SaveTReg(Registration(90, saved.StemplingID)));
        TReg changed = Assert.Single(repository.GetTReg("1", Dag, Dag));
        Assert.Equal((saved.StemplingID, 90), (changed.StemplingID, changed.Tid));
        // An ID that does not exist gives a negative result.
        Assert.True(repository.SaveTReg(Registration(60, -1)) < 0);
    }

    [Fact]
    public void GetTReg_forbids_changes_on_or_before_the_valid_period_setting_and_allows_them_without_it()
    {
        // The setting equals Dag, so a registration on Dag itself can no longer be changed.
        var repository = Employee(21, Dag);
        repository.SaveTReg(Registration(60));
        Assert.Equal(0, Assert.Single(repository.GetTReg("1", Dag, Dag)).KanEndre);

        // Company 26 has no setting at all, and the same registration stays changeable.
        var unset = Employee(26, null);
        unset.SaveTReg(Registration(60));
        Assert.Equal(1, Assert.Single(unset.GetTReg("1", Dag, Dag)).KanEndre);
    }

    [Fact]
    public void StemplingAttester_marks_the_registration_approved_and_locked()
    {
        var repository = Employee(22);
        repository.SaveTReg(Registration(60));
        int? id = repository.GetTReg("1", Dag, Dag)[0].StemplingID;

        // Approval gives 0, then ErAttestert is 1 and KanEndre 0; an unknown ID gives a negative
        // result.
        Assert.Equal(0, repository.StemplingAttester(id));
        TReg approved = repository.GetTReg("1", Dag, Dag)[0];
        Assert.Equal((1, 0), (approved.ErAttestert, approved.KanEndre));
        Assert.True(repository.StemplingAttester(-1) < 0);
    }

    [Fact]
    public void UpdateStemplingKommentar_replaces_the_comment_of_a_known_stamping_only()
    {
        var repository = Employee(23);
        repository.SaveTReg(Registration(60));
        int id = repository.GetTReg("1", Dag, Dag)[0].StemplingID.Value;

        repository.UpdateStemplingKommentar(new StemplingKommentar { StemplingID = id, Kommentar = "Første" });
        // A second comment for the same stamping replaces the first instead of adding a row, as
        // Single confirms.
        repository.UpdateStemplingKommentar(new StemplingKommentar { StemplingID = id, Kommentar = "Andre" });
        Assert.Equal("Andre", Assert.Single(repository.GetTReg("1", Dag, Dag)).Kommentar);

        // A comment for an unknown stamping stores nothing; the check reads the table directly,
        // and count(*) comes back as a long.
        repository.UpdateStemplingKommentar(new StemplingKommentar { StemplingID = -1, Kommentar = "Ingen" });
        Assert.Equal(0L, db.Sql("SELECT count(*) FROM StemplingKommentar WHERE StemplingNr = -1"));
    }

    [Fact]
    public void GetTWork_sums_the_three_sources_and_leaves_out_absence_lines()
    {
        db.Sql("INSERT INTO Sats VALUES (24, 10, 2)");
        db.Sql("INSERT INTO twFrvKode VALUES (24, 'SYK', 1)");
        // The RETURNING values link the two MonstringDag rows to a work input line and to an
        // absence line whose code SYK is set up in twFrvKode.
        object arbeid = db.Sql("INSERT INTO TerminalInput (Selskap, AnsattNr, DagNr1900, TypeReg) VALUES (24, '1', $1, 0) RETURNING InputLinjeNr", Dag);
        object fravaer = db.Sql("INSERT INTO TerminalInput (Selskap, AnsattNr, DagNr1900, TypeReg, FraversKode) VALUES (24, '1', $1, 1, 'SYK') RETURNING InputLinjeNr", Dag);
        db.Sql("INSERT INTO MonstringDag VALUES (24, '1', $1, 10, 7, 30, $2), (24, '1', $1, 10, 1, 0, $3)", Dag, arbeid, fravaer);
        db.Sql("INSERT INTO FlexiData VALUES (24, '1', $1, 1000, 0, 30)", Dag);
        db.Sql("INSERT INTO Tidskonto VALUES (24, '1', $1, 0)", Dag);

        // One TWork row comes back for the day, with Tid 480; the line tied to the absence input
        // is not part of it.
        TWork work = Assert.Single(db.Repository(24).GetTWork("1", Dag, Dag));
        Assert.Equal((480, Dag), (work.Tid, work.DagNr1900));
    }

    [Fact]
    public void GetSaldo_gives_the_employees_balances()
    {
        db.Sql("INSERT INTO Saldo VALUES (25, '7', 'Ferie', 600), (25, '8', 'Ferie', 100)");
        // Only employee 7's balance is returned; employee 8's row in the same company is not.
        Saldo saldo = Assert.Single(db.Repository(25).GetSaldo("7"));
        Assert.Equal(("Ferie", 600), (saldo.Navn, saldo.Tid));
    }
}
