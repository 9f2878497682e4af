namespace Prirorio.Network.DataContracts
{
    using System.Runtime.InteropServices;


    /// <summary>
    /// Заголовок пакета для передачи по потоку. 
    /// Сразу за этими данными идет другой допольнительный заголовок ExtraHeaderSize, а затем и DataSize
    /// Выравнивание 1
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StreamingFrameHeader
    {
        /// <summary>
        /// Тип потока
        /// </summary>
        public StreamType StreamType;

        /// <summary>
        /// Тип устройства
        /// </summary>
        public int DeviceType;

        /// <summary>
        /// Идентификатор устройства
        /// </summary>
        public uint DeviceId;

        /// <summary>
        /// Идентификатор потока
        /// </summary>
        public ulong StreamId;

        /// <summary>
        /// Размер дополнительного заголовка
        /// </summary>
        public int ExtraHeaderSize;

        /// <summary>
        /// Размер данных 
        /// </summary>
        public int DataSize;
    }
}
