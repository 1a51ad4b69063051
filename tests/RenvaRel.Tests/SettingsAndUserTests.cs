/*
 * Checks that GetInstilling and GetBruker read only the repository's own company, with rows of
 * another company beside them.
 */
using RenvaRel;
using Xunit;

[Collection("StandIn")]
public class SettingsAndUserTests
{
    readonly StandIn db;

    public SettingsAndUserTests(StandIn db) => this.db = db;

    [Fact]
    public void GetInstilling_reads_the_companys_setting()
    {
        db.Sql("INSERT INTO Systemoppsett VALUES (1, 'Farge', 'blå'), (2, 'Farge', 'rød')");
        var setting = db.Repository(1).GetInstilling("Farge");
        Assert.Equal(("Farge", "blå"), (setting.Instilling, setting.verdi));
        // A missing setting still gives an object, with verdi null.
        Assert.Null(db.Repository(1).GetInstilling("Mangler").verdi);
    }

    [Fact]
    public void GetBruker_finds_the_session_user_in_its_company()
    {
        db.Sql("INSERT INTO Arbeidstaker (Selskap, AnsattNr, BrukerNavn, UserLevel) VALUES (3, '17', 'kari', 2), (4, '18', 'kari', 9)");
        Bruker bruker = db.Repository(3, "kari").GetBruker();
        Assert.Equal(("17", 2), (bruker.AnsattNr, bruker.UserLevel));
        // An unknown user likewise gives a Bruker whose AnsattNr is null.
        Assert.Null(db.Repository(3, "per").GetBruker().AnsattNr);
    }
}
