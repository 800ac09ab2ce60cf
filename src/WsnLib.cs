/*
 * Both enums take default values counted from zero in declaration order, so ChannelTypes runs from
 * DI = 0 to SO = 11, and reordering members renumbers them.
 */
namespace WsnBuild
{
    // channel and acknowledged value types, as written into the MIS image
    public static class WsnLib
    {
        public enum ChannelTypes
        {
            DI,
            DO,
            AI,
            AO,
            CI,
            CO,
            WFI,
            WFO,
            WII,
            WIO,
            SI,
            SO
        }


        /// <summary>
        /// ACK_ENUM is 0, counting up to ACK_FLOAT at 7.
        /// </summary>
        public enum ack_value_types
        {
            ACK_ENUM,
            ACK_UINT8,
            ACK_SINT8,
            ACK_UINT16,
            ACK_SINT16,
            ACK_UINT32,
            ACK_SINT32,
            ACK_FLOAT
        }
    }
}
