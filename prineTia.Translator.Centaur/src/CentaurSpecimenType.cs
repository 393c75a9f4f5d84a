/*
 * Groups the specimen type names as string constants, one for each specimen kind plus Ratio and
 * Other. The class holds no state, and nothing in it converts or checks values.
 */
namespace prineTia.Translator.Centaur
{
    public class CentaurSpecimenType
    {
        public const string Amniotic = "Amniotic";
        public const string Blood = "Blood";
        public const string Cervical = "Cervical";
        public const string CSF = "CSF";
        public const string Plasma = "Plasma";
        public const string Saliva = "Saliva";
        public const string Serum = "Serum";
        public const string Synovial = "Synovial";
        public const string Urethral = "Urethral";
        public const string Urine = "Urine";
        public const string Ratio = "Ratio";
        public const string Other = "Other";
    }
}
