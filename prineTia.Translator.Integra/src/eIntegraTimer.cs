/*
 * Three enums for block states, line states and timer kinds. eIntegraTimer values run implicitly
 * from 0 (none) to 3.
 */
namespace prineTia.Translator.Integra {
    public enum eBlockStatus {
        Idle = 0,
        ServiceRequest = 1,
        Upload = 2,
        UploadResponse = 3,
        ResultRequest = 4,
    }

    public enum eLineStatus {
        Idle = 0,
        Wait4EOT = 1,
    }

    public enum eIntegraTimer {
        none,
        SampleRequest,
        ResultRequest,
        WatchDog,
    }
}
