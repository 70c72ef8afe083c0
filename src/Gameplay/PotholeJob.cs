namespace PelmeTec
{
    /// <summary>Pothole: cone it off, fill it, tamp it. The stages do the work; on this job Gary
    /// can stand in for a cone.</summary>
    public class PotholeJob : JobIncident
    {
    }
}
