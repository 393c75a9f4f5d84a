using prineTia.Framework;

namespace prineTia.Translator.ObdeLin
{
    /// <summary>
    /// Translator that relays HL7 result messages, rewriting facility fields and order control
    /// segments before they are sent on.
    /// </summary>
    public partial class QuaritoObdeLin
    {
        /// <summary>Applied after the rewrites of QuaritoObdeLin.cs: MSH-4 and MSH-6 from the patient, placer from filler.</summary>
        private xHL7Storage TranslateFacilitiesAndPlacer(xHL7Storage storage_)
        {
            var hdr = storage_.Header;
            // Only the first patient is read; a header with no patients throws here.
            var loc = storage_.Header.Patients[0].PV1.f03_PatientLocation;

            // Sending facility takes the patient's account number, not a facility name.
            hdr.f04_SendingFacility = hdr.Patients[0].f18_AccountNo;
            hdr.f06_ReceivingFacility = loc.c04_FacilityName;

            //Order Control codes explicitly req'ed by the receiver - don't mess about.
            foreach (var orc in hdr.Patients[0].ORC) {
                orc.f01_OrderControl = "RE";                   //Force "RE" - don't mess with this.
                // Overwrites any existing placer number; an empty filler number leaves the placer
                // empty too.
                orc.f02_PlacerOrderNumber = orc.f03_FillerOrderNumber; // Use Filler as Placer.
            }

            SanitizeAll(storage_, false);
            return storage_;
        }
    }
}
