using System.Data.SqlClient;
using System.Linq;
using RenvaRel;
using Xunit;

[Collection("StandIn")]
public class RegisterTests
{
    readonly StandIn db;

    public RegisterTests(StandIn db) => this.db = db;

    /// <summary>
    /// Adds value nr to register 2 of the company; aktiv defaults to 1, so a value is active unless
    /// a test passes 0.
    /// </summary>
    void Value(int selskap, string nr, string navn, int aktiv = 1) =>
        db.Sql("INSERT INTO Tabelldefinisjon (Selskap, TabellNr, Nr, Navn, Aktiv) VALUES ($1, 2, $2, $3, $4)", selskap, nr, navn, aktiv);

    /// <summary>
    /// Searches register 2 for nr from 0 with 10 rows and no sort, then keeps only the row whose Nr
    /// equals nr exactly, giving null when there is none.
    /// </summary>
    Tab Read(int selskap, string nr) => db.Repository(selskap).GetTab(2, nr, 0, 10, "", out _).SingleOrDefault(t => t.Nr == nr);

    [Fact]
    public void GetTabRegister_lists_registers_2_to_9_and_keeps_those_of_the_setting()
    {
        // Company 10 gets registers 1 to 10 with long names and no list setting; company 11 gets
        // the same numbers named Kort plus the setting that lists 2 and 4.
        for (int register = 1; register <= 10; register++)
        {
            db.Sql("INSERT INTO twSystemoppsettRegister VALUES (10, $1, 'T', $2, '1'), (11, $1, 'T', 'Kort', '1')",
                register, "Register med et langt navn nummer " + register);
        }
        db.Sql("INSERT INTO Systemoppsett VALUES (11, 'TimeFordelingTabListe', '2, 4')");

        var all = db.Repository(10).GetTabRegister();
        // Registers 1 and 10 are left out, and each name is cut to its first 25 characters,
        // "Register med et langt nav".
        Assert.Equal(new[] { 2, 3, 4, 5, 6, 7, 8, 9 }, all.Select(r => r.Register).OrderBy(r => r));
        Assert.Equal("Register med et langt nav", all[0].Navn);
        Assert.Equal(new[] { 2, 4 }, db.Repository(11).GetTabRegister().Select(r => r.Register).OrderBy(r => r));
    }

    [Fact]
    public void GetFelt_gives_Nr_Navn_and_VF_fields_of_the_register()
    {
        // Only company 12's register 3 rows count, and of those Gruppe is left out; the VF2 and
        // VF3 rows differ in register or in company.
        db.Sql("INSERT INTO RegisterFelt VALUES (12, 3, 'Nr', 'Nummer'), (12, 3, 'Navn', 'Navn'), (12, 3, 'VF1', 'Fritt'), " +
            "(12, 3, 'Gruppe', 'Gruppe'), (12, 2, 'VF2', 'Annet register'), (13, 3, 'VF3', 'Annet selskap')");
        var felt = db.Repository(12).GetFelt(3);
        Assert.Equal(new[] { "Navn", "Nr", "VF1" }, felt.Select(f => f.Felt).OrderBy(f => f));
        TabFelt nr = felt.Single(f => f.Felt == "Nr");
        // The Nr field gives its label from the row, and its key flag and width as ready-made text
        // fragments that begin with a comma.
        Assert.Equal(("Nummer", ", key:true", ", width:'25%'"), (nr.Navn, nr.Key, nr.Width));
        // Register 1 has no view: the database's error reaches the caller.
        Assert.Throws<SqlException>(() => db.Repository(12).GetFelt(1));
    }

    [Fact]
    public void GetTab_searches_sorts_and_pages_with_the_total_of_all_matches()
    {
        // Four names contain Ola and the search OLA matches them regardless of case; Kari is not
        // matched.
        foreach (var (nr, navn) in new[] { ("1", "Ola 1"), ("2", "Ola 2"), ("3", "Ola 3"), ("4", "Ola 4"), ("5", "Kari") })
        {
            Value(13, nr, navn);
        }
        // Sorted by Navn descending the matches run 4, 3, 2, 1 and the page asked for holds 2 and
        // 1, while total still counts all four matches.
        var page = db.Repository(13).GetTab(2, "OLA", 2, 2, "Navn DESC", out int total);
        Assert.Equal(new[] { "2", "1" }, page.Select(t => t.Nr));
        Assert.Equal(4, total);
    }

    [Fact]
    public void GetFTab_lists_only_active_values()
    {
        Value(14, "1", "Aktiv");
        Value(14, "2", "Passiv", 0);
        // Value 2 is stored with Aktiv 0, and the result holds only the active value 1.
        var tabs = db.Repository(14).GetFTab(2, "1", null, null, null, null, null, null, null, null);
        Assert.Equal(new short?[] { 1 }, tabs.Select(t => t.Aktiv));
        Assert.Equal("Aktiv", tabs[0].Navn);
    }

    [Fact]
    public void CreateTab_stores_all_fields_and_refuses_an_existing_number()
    {
        var repository = db.Repository(15);
        // CreateTab gives 0 on success; a second value with the same Nr gives a negative result
        // rather than an exception.
        Assert.Equal(0, repository.CreateTab(new Tab { Nr = "100", Navn = "Hundre", Aktiv = 1, VF1 = "a", VF25 = "z" }));
        Assert.True(repository.CreateTab(new Tab { Nr = "100", Navn = "Ny" }) < 0);

        // Reading back shows the first create's fields, VF25 included, and that the refused create
        // left Navn as Hundre.
        Tab tab = Read(15, "100");
        Assert.Equal(("Hundre", (short?)1, "a", "z"), (tab.Navn, tab.Aktiv, tab.VF1, tab.VF25));
    }

    [Fact]
    public void UpdateTab_changes_the_fields_and_stores_Aktiv_other_than_1_as_inactive()
    {
        Value(16, "7", "Sju");
        // Aktiv 2 comes back as 0.
        Assert.Equal(0, db.Repository(16).UpdateTab(new Tab { Nr = "7", Navn = "Syv", Aktiv = 2, VF2 = "b" }));
        Tab tab = Read(16, "7");
        Assert.Equal(("Syv", (short?)0, "b"), (tab.Navn, tab.Aktiv, tab.VF2));
    }

    [Fact]
    public void DeleteTab_removes_the_value_once()
    {
        Value(17, "9", "Ni");
        // The first delete gives 0 and removes the row; deleting the same Nr again gives a
        // negative result.
        Assert.Equal(0, db.Repository(17).DeleteTab("9"));
        Assert.Null(Read(17, "9"));
        Assert.True(db.Repository(17).DeleteTab("9") < 0);
    }

    [Fact]
    public void GetAnsatte_lists_the_employees_the_user_reaches()
    {
        // The default user ola is employee 1; Tilgang gives LogonNr 1 access to 2, while the row
        // for LogonNr 3 belongs to Per, so only Kari is listed.
        db.Sql("INSERT INTO Arbeidstaker (Selskap, AnsattNr, Navn, BrukerNavn) VALUES (18, '1', 'Ola', 'ola'), (18, '2', 'Kari', 'kari'), (18, '3', 'Per', 'per')");
        db.Sql("INSERT INTO Tilgang (Selskap, LogonNr, Nr) VALUES (18, '1', '2'), (18, '3', '1')");
        var ansatte = db.Repository(18).GetAnsatte();
        Assert.Equal(("2", "Kari"), (Assert.Single(ansatte).Nr, ansatte[0].Navn));
    }

    [Fact]
    public void GetDagType_gives_the_days_from_first_to_last_included()
    {
        for (int dag = 100; dag <= 104; dag++)
        {
            // Day numbers 100 to 104 get weekday dag % 7, so each row carries a value of its own
            // to check.
            db.Sql("INSERT INTO DagTyper VALUES (19, $1, 1, $1 % 7)", dag);
        }
        // Asking for 101 to 103 gives both ends and the day between, but not 100 or 104.
        var dager = db.Repository(19).GetDagType(101, 103);
        Assert.Equal(new[] { 101, 102, 103 }, dager.Select(d => d.DagNr1900).OrderBy(d => d));
        Assert.Equal(102 % 7, dager.Single(d => d.DagNr1900 == 102).Ukedag);
    }
}
