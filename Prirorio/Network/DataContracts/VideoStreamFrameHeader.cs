namespace Prirorio.Network.DataContracts
{
    using System.Runtime.InteropServices;


    /// <summary>
    /// Заголовок видео потока 
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VideoStreamFrameHeader
    {
        /// <summary>
        /// Порядковый номер кадра
        /// </summary>
        public ulong FrameNumber;

        /// <summary>
        /// Временная отметка
        /// </summary>
        public ulong TimeStamp;

        /// <summary>
        /// Ширина
        /// </summary>
        public uint Width;

        /// <summary>
        /// Высота
        /// </summary>
        public uint Height;

        /// <summary>
        /// Зарезервирвано
        /// </summary>
        public uint Reserved;
    }
}
