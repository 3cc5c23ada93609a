namespace XBoxISO
{
    /// <summary>
    /// Sector counts of a dual-layer image: where layer 0 ends, and the video and game partitions.
    /// </summary>
    public class ISOPartitionDetails
    {
        public long LayerBreak;
        public long VideoPartitionSize;
        public long GamePartitionSize;
    }
}
