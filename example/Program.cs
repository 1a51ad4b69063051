// Creates a value in register 2, lists the register and deletes the value again:
// dotnet run --project example -- "<connection string>" <user name>
using System;
using RenvaRel;

var session = new DbSession { connectionString = args[0], selskap = 1, tab = 2, bruker = args[1] };
var repository = new Repository(session);

Console.WriteLine("CreateTab: " + repository.CreateTab(new Tab { Nr = "100", Navn = "Eksempel", Aktiv = 1 }));
var tabs = repository.GetTab(2, "", 0, 10, "Nr", out int total);
foreach (Tab tab in tabs)
{
    Console.WriteLine(tab.Nr + " " + tab.Navn);
}
Console.WriteLine("Total: " + total);
Console.WriteLine("DeleteTab: " + repository.DeleteTab("100"));
