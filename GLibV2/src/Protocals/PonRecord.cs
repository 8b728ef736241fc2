/*
 * Groups OpmRecord entries with an optional test time that cannot change after initialization.
 */
namespace GLibV2.Protocals;

public class PonRecord
{
    public IEnumerable<OpmRecord> OpmRecords { get; set; }
    
    public DateTime? TestTime { get; init; }

    public PonRecord(IEnumerable<OpmRecord> opmRecords, DateTime? testTime)
    {
        OpmRecords = opmRecords;
        TestTime = testTime;
    }
}
