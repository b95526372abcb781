/*
 * Pairs a Nombre with a Dte number, which ToString joins with one space.
 */
namespace CALRIZO.DAO {
    public class DteItem {
        public string Nombre { get; set; }
        public int Dte { get; set; }

        public override string ToString() {
            return string.Format("{0} {1}", Nombre, Dte);
        }
    }
}
