/*
 * Four selectable kinds of imported data, each shown to the user by its caption.
 */
using Soneta.Types;

namespace IxmeRa
{
    public enum RodzajDanychImportuExcel
    {
        [Caption("Środki trwałe")]
        SrodkiTrwale,
        [Caption("Dokumenty ewidencji")]
        DokumentyEwidencji,
        [Caption("Kontrahenci")]
        Kontrahenci,
        [Caption("Towary")]
        Towary,
    }
}
