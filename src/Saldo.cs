/*
 * One balance of an employee, its Navn and Tid, from GetSaldo.
 */
namespace RenvaRel
{
    public class Saldo
    {
        public string Navn { get; set; }
        public int Tid { get; set; }
    }
}
