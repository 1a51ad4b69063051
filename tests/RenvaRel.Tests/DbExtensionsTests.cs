/*
 * Checks ToListCollection on a DataTable: a column fills a Tab property only when its name matches
 * with the same case, DBNull leaves the property null, an unknown column is ignored, and a string
 * TID column throws ArgumentException.
 */
using System;
using System.Data;
using RenvaRel;
using Xunit;

public class DbExtensionsTests
{
    [Fact]
    public void ToListCollection_matches_names_exactly_skips_nulls_and_rejects_other_types()
    {
        var dt = new DataTable();
        dt.Columns.Add("Nr", typeof(string));
        dt.Columns.Add("navn", typeof(string));
        dt.Columns.Add("Aktiv", typeof(short));
        dt.Columns.Add("Ukjent", typeof(int));
        dt.Rows.Add("10", "Ti", DBNull.Value, 5);

        Tab tab = Assert.Single(dt.ToListCollection<Tab>());
        Assert.Equal("10", tab.Nr);
        Assert.Null(tab.Navn);
        Assert.Null(tab.Aktiv);

        var wrong = new DataTable();
        wrong.Columns.Add("TID", typeof(string));
        wrong.Rows.Add("1");
        Assert.Throws<ArgumentException>(() => wrong.ToListCollection<Tab>());
    }
}
