/*
 * Rewrites a parsed HL7 message in place: the header's sending and receiving facilities come from
 * the first patient's account number and location, then each ORC order is marked "RE" with its
 * filler number copied into its placer number before sanitizing.
 */
namespace prineTia.Translator.GarveDor {
    #region Using Directives

    using prineTia.Framework;

    #endregion

    public partial class QuaritoGarveDor {
        /// <summary>Applied after the rewrites of QuaritoGarveDor.cs; adds the placer number taken from the filler.</summary>
        private xHL7Storage TranslatePlacerNumbers(xHL7Storage storage_) {
            var hl7header     = storage_.Header;
            var patientIdentification = hl7header.Patients[0];
            var pv1 = patientIdentification.PV1;
            var locationInfo  = pv1.f03_PatientLocation;

            // Both header facilities are overwritten, whatever they held before.
            hl7header.f04_SendingFacility   = patientIdentification.f18_AccountNo;
            hl7header.f06_ReceivingFacility = locationInfo.c04_FacilityName;
            var orderList = patientIdentification.ORC;
            foreach (var order in orderList) {
                order.f01_OrderControl = "RE";
                // Any existing placer number is replaced by the filler number.
                order.f02_PlacerOrderNumber = order.f03_FillerOrderNumber;
            }

            SanitizeAll(storage_: storage_, shrinkFileName_: false);

            return storage_;
        }

    }
}
