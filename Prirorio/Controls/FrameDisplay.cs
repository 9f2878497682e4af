/*
 * Shows compressed camera frames from a VideoStreamInfo as a bitmap, decoding them on a background
 * thread. OnNewFrame keeps only the newest undecoded frame under _sync and wakes the decoder.
 * DecodeFrame takes that frame, decodes it into one of two pixel slots in turn and publishes the
 * slot. It then queues ShowImage on the dispatcher, which copies the ready slot into a
 * WriteableBitmap. OnLoaded must start the thread and subscribe before frames flow. OnUnloaded
 * stops and joins it before disposing the decompressor. StreamChanged moves the subscription when
 * the stream changes, and OnRender can overlay the frame number.
 */
using Prirorio.Events;
using Prirorio.Imaging;
using Prirorio.Model;
using Prirorio.Network;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Size = System.Windows.Size;

namespace Prirorio.Controls
{
    public class FrameDisplay : Image
    {
        /// <summary>
        /// One decoded image. Data holds Width × Height × 4 bytes of Bgra32 pixels and may be
        /// longer than needed, since the array is reused and only ever grown.
        /// </summary>
        struct BufferDesc
        {
            public int Width;
            public int Height;
            public byte[] Data;
            public ulong FrameTs;
            public ulong? FrameNumber;
        }

        struct PerformanceData
        {
            public DateTime ReceiveTs;
            public TimeSpan RenderDelta;
            public TimeSpan ProcessDelta;
            public TimeSpan ReceiveDelta;
            public int DecodeDelta;
        }
        /// <summary>
        /// The stream currently subscribed to, set only in StreamChanged. OnNewFrame drops frames
        /// while it is null.
        /// </summary>
        VideoStreamInfo _streamInfo = null;
        double _currentRotatation = 0;

        Grid _errorImageContainer = null;
        RenderTargetBitmap _errorImage = null;
        Size _availableSize;
        Exception _lastError;
        readonly object _sync = new object();

        /// <summary>
        /// _pendingFrame is the newest undecoded frame handed over under _sync. _currentFrame is
        /// owned by the decoder thread. Each holds one reference taken in OnNewFrame that must be
        /// released exactly once.
        /// </summary>
        CameraDataFrame _currentFrame;
        CameraDataFrame _pendingFrame;

        WriteableBitmap _output;

        /// <summary>
        /// Compressed bytes of the frame being decoded. Only the decoder thread touches this
        /// buffer, and it only grows.
        /// </summary>
        byte[] _currentBuffer = null;

        /// <summary>
        /// _currentDecodedBuffer is the decoder's write slot. _decodedFrameId counts published
        /// decodes and _lastDisplayedImageId is the last one ShowImage took, so unequal values mean
        /// a new image is waiting.
        /// </summary>
        int _currentDecodedBuffer = 0;
        long _decodedFrameId = 0;
        long _lastDisplayedImageId = 0;

        long _currentFrameSize;
        Stopwatch _timer = new Stopwatch();
        readonly static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Two slots let the decoder fill one while the other stays readable as _readyBuffer.
        /// </summary>
        readonly BufferDesc[] _decodedImages;
        /// <summary>
        /// -1 until the first decode. It is set together with the first increment of
        /// _decodedFrameId, so ShowImage never reads it while it is still -1.
        /// </summary>
        int _readyBuffer = -1;

        Thread _decodingThread;
        bool _stopDecodingThread = false;

        JpegDecompressor _jpegDecompressor;

        DispatcherTimer _updateTimer;
        /// <summary>
        /// True while a ShowImage call is queued on the dispatcher, so the decoder queues at most
        /// one at a time.
        /// </summary>
        bool _showImagePending = false;

        Typeface _frameNumberFont = new Typeface("Segoe UI");

        ulong? _currentFrameNumber;

        public static readonly DependencyProperty StreamProperty =
            DependencyProperty.Register(nameof(Stream), typeof(VideoStreamInfo), typeof(FrameDisplay),
                new PropertyMetadata(null, StreamChanged));

        public static readonly DependencyProperty ShowFrameNumberProperty = 
            DependencyProperty.Register(nameof(ShowFrameNumber), typeof(bool), typeof(FrameDisplay), 
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));


        public VideoStreamInfo Stream
        {
            get { return (VideoStreamInfo)GetValue(StreamProperty); }
            set { SetValue(StreamProperty, value); }
        }

        public bool ShowFrameNumber
        {
            get { return (bool)GetValue(ShowFrameNumberProperty); }
            set { SetValue(ShowFrameNumberProperty, value); }
        }

        public FrameDisplay()
        {
            Unloaded += OnUnloaded;

            _timer.Restart();
            Loaded += OnLoaded;
            _decodedImages = new BufferDesc[2];
        }

        void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            _updateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Render, OnTimer, Dispatcher);
            _updateTimer.Start();
            // A new decoder each time, since unloading ends the previous one; the stream handler
            // removed on unloading comes back.
            _stopDecodingThread = false;
            _jpegDecompressor = new JpegDecompressor();
            _decodingThread = new Thread(DecodeFrame) { IsBackground = true };
            _decodingThread.Start();
            if (Stream != null)
            {
                // Removing first keeps a single subscription when StreamChanged has already
                // attached the handler before Loaded.
                Stream.FrameReceived -= OnNewFrame;
                Stream.FrameReceived += OnNewFrame;
            }
        }

        /// <summary>
        /// Redraws every 500 ms so OnRender picks up _currentFrameNumber, which ShowImage changes
        /// without invalidating the visual.
        /// </summary>
        void OnTimer(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            CompositionTarget.Rendering -= CompositionTargetOnRendering;
            _updateTimer.Stop();

            // Setting the flag and pulsing under the lock wakes the decoder out of Monitor.Wait.
            // Join then waits for the thread to leave its loop before the decompressor it uses is
            // disposed.
            lock (_sync)
            {
                Reset();
                _stopDecodingThread = true;
                Monitor.PulseAll(_sync);
            }
            _decodingThread.Join();
            _jpegDecompressor.Dispose();

            if(Stream != null)
            {
                Stream.FrameReceived -= OnNewFrame;
            }
        }

        private void CompositionTargetOnRendering(object sender, EventArgs eventArgs)
        {
            ShowImage();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateErrorImage(false);
        }

        /// <summary>
        /// Builds the error grid once, with a grey bold text block as its only child. RenderError
        /// depends on that block being Children[0].
        /// </summary>
        void InitializeErrorImageContainer()
        {
            var size = RenderSize;
            if (_errorImageContainer == null)
            {
                _errorImageContainer = new Grid()
                {
                    Width = size.Width,
                    Height = size.Height
                };

                TextBlock error = new TextBlock()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = "Error",
                    FontSize = 30,
                    Foreground = new SolidColorBrush(Color.FromRgb(193, 193, 193)),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.Bold
                };

                _errorImageContainer.Children.Add(error);
            }
        }

        /// <summary>
        /// Draws the frame number as white 16-point text on a black box in the top-right corner.
        /// Because the box is text width + 10 wide and starts text width + 10 from the right, it
        /// ends exactly at the right edge, with the text 5 units inside.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (ShowFrameNumber && _currentFrameNumber.HasValue)
            {
                FormattedText formattedText = new FormattedText(_currentFrameNumber.ToString(),
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    _frameNumberFont, 16, Brushes.White);
                int offset = 10;
                int padding = 5;
                dc.DrawRectangle(Brushes.Black, null, new Rect(new Point(RenderSize.Width - formattedText.Width - offset, offset), new Size(formattedText.Width + padding * 2, formattedText.Height + padding * 2)));
                dc.DrawText(formattedText, new Point(RenderSize.Width - formattedText.Width - offset + padding, offset + padding));
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Keeps the latest constraint, which may be infinite or zero, for sizing the error
            // image.
            _availableSize = constraint;
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Clears the frame number so OnRender stops drawing it over the error text.
        /// </summary>
        void RenderError(string text)
        {
            _currentFrameNumber = null;
            InitializeErrorImageContainer();
            ((TextBlock)_errorImageContainer.Children[0]).Text = text;
            UpdateErrorImage(true);
        }

        /// <summary>
        /// Renders the error grid into a bitmap and shows it only when createNew is true and no
        /// error bitmap exists yet. A zero-sized constraint skips the work, and an infinite one
        /// falls back to 800 by 600.
        /// </summary>
        void UpdateErrorImage(bool createNew)
        {
            var availableSize = _availableSize;

            if (!createNew
                || _errorImage != null)
            {
                return;
            }

            if ((int)availableSize.Width == 0
                || (int)availableSize.Height == 0)
            {
                return;
            }

            if (double.IsInfinity(availableSize.Width)
                || double.IsInfinity(availableSize.Height))
            {
                availableSize = new Size(800, 600);
            }

            if (_errorImage == null
                || (int)_errorImage.Width != (int)availableSize.Width
                || (int)_errorImage.Height != (int)availableSize.Height)
            {
                _errorImage = new RenderTargetBitmap((int)availableSize.Width, (int)availableSize.Height, 96, 96, PixelFormats.Pbgra32);
            }

            if (_errorImage != null
                && _errorImageContainer != null)
            {
                _errorImageContainer.Width = availableSize.Width;
                _errorImageContainer.Height = availableSize.Height;
                _errorImageContainer.Measure(availableSize);
                _errorImageContainer.Arrange(new Rect(availableSize));
                _errorImageContainer.UpdateLayout();
                _errorImage.Render(_errorImageContainer);

                Source = _errorImage;
            }
        }

        /// <summary>
        /// Runs on the UI thread, queued by DecodeFrame; it takes the newest published slot if it
        /// has not been shown yet.
        /// </summary>
        unsafe void ShowImage()
        {
            int bufferIndex;

            // _decodedFrameId changes only when a new buffer is ready, so repeated calls for the
            // same frame return early. The ready buffer is copied under the lock, so the decoder
            // cannot make the other buffer ready and start writing into this one meanwhile.
            lock (_sync)
            {
                _showImagePending = false;

                if (_lastDisplayedImageId != _decodedFrameId)
                {
                    bufferIndex = _readyBuffer;
                    _lastDisplayedImageId = _decodedFrameId;
                }
                else
                {
                    return;
                }

                int width = _decodedImages[bufferIndex].Width;
                int height = _decodedImages[bufferIndex].Height;

                // A slot with bad size or too little data is not shown, yet its id already counts
                // as displayed. For example, 640×480 needs at least 1,228,800 bytes.
                if (width <= 0
                    || height <= 0
                    || _decodedImages[bufferIndex].Data == null
                    || _decodedImages[bufferIndex].Data.Length < (long)width * height * 4)
                {
                    return;
                }

                _currentFrameNumber = _decodedImages[bufferIndex].FrameNumber;

                // A new bitmap is created only when the decoded size changes; otherwise the same
                // back buffer is reused. Source is set back if another image, such as the error
                // bitmap, replaced it.
                if (_output == null 
                    || _output.PixelWidth != width 
                    || _output.PixelHeight != height)
                {
                    _output = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);

                    Source = _output;
                }
                else if (Source != _output)
                {
                    Source = _output;
                }

                _output.Lock();

                fixed (byte* data = _decodedImages[bufferIndex].Data)
                {
                    // Copies PixelWidth × PixelHeight × 4 bytes from the slot; the length check
                    // above guarantees the source holds at least that many.
                    Interop.memcpy(_output.BackBuffer, (IntPtr)data, _output.PixelWidth * _output.PixelHeight * 4);
                }
            }

            // Marking the whole area dirty before Unlock makes WPF pick up the new pixels.
            _output.AddDirtyRect(new Int32Rect(0, 0, _output.PixelWidth, _output.PixelHeight));
            _output.Unlock();

            // The rotation is applied as a negative-angle LayoutTransform, and only when it moves
            // by more than 0.0001 degrees, so layout is not redone on every frame.
            if (_streamInfo != null && Math.Abs(_currentRotatation - _streamInfo.Rotation) > 0.0001)
            {
                _currentRotatation = _streamInfo.Rotation;
                LayoutTransform = new RotateTransform() { Angle = -_streamInfo.Rotation };
            }
        }

        /// <summary>
        /// Loops on the thread started in OnLoaded until _stopDecodingThread is seen. An exception
        /// from one frame is logged and kept in _lastError, and the loop carries on with the next
        /// frame.
        /// </summary>
        unsafe void DecodeFrame()
        {
            while (true)
            {
                try
                {
                    int bufferSize;

                    lock (_sync)
                    {
                        while (_pendingFrame == null && !_stopDecodingThread)
                        {
                            Monitor.Wait(_sync);
                        }

                        if (_stopDecodingThread)
                        {
                            break;
                        }

                        // Under the lock, this releases any reference the previous frame still
                        // holds and takes over the pending one. OnNewFrame can then queue the next
                        // frame at once.
                        _currentFrame?.FrameData.Release();
                        _currentFrame = _pendingFrame;
                        _pendingFrame = null;
                    }

                    using (Stream stream = _currentFrame.FrameData.GetStream())
                    {
                        // Grows to 1.5 times the needed size so slightly larger later frames reuse
                        // it: a 10,000-byte frame allocates 15,000 bytes.
                        if (_currentBuffer == null
                            || _currentBuffer.Length < stream.Length)
                        {
                            _currentBuffer = new byte[(int)(stream.Length * 1.5)];
                        }

                        stream.Read(_currentBuffer, 0, (int)(stream.Length));
                        _currentFrameSize = stream.Length;
                    }

                    // Computed as long so oversized dimensions are caught: 50,000 × 20,000 × 4 =
                    // 4,000,000,000 exceeds int.MaxValue and the frame is skipped.
                    long requiredSize = (long)_currentFrame.Width * _currentFrame.Height * 4;
                    if (_currentFrame.Width <= 0
                        || _currentFrame.Height <= 0
                        || requiredSize > int.MaxValue)
                    {
                        Logger.Warn("Skipping frame with invalid dimensions {0}x{1}", _currentFrame.Width, _currentFrame.Height);
                        _currentFrame.FrameData.Release();
                        _currentFrame = null;
                        continue;
                    }

                    // Alternates slots 1, 0, 1, … starting from 1. The slot written is never the
                    // one currently published as ready.
                    _currentDecodedBuffer++;
                    if (_currentDecodedBuffer >= _decodedImages.Length)
                    {
                        _currentDecodedBuffer = 0;
                    }

                    _decodedImages[_currentDecodedBuffer].Width = _currentFrame.Width;
                    _decodedImages[_currentDecodedBuffer].Height = _currentFrame.Height;
                    _decodedImages[_currentDecodedBuffer].FrameTs = _currentFrame.TimeStamp;
                    _decodedImages[_currentDecodedBuffer].FrameNumber = _currentFrame.FrameNumber;

                    bufferSize = (int)requiredSize;

                    // Size, timestamp and number are already copied and the compressed bytes sit
                    // in _currentBuffer, so the frame's reference can be released before decoding.
                    _currentFrame.FrameData.Release();
                    _currentFrame = null;

                    // For example, 1920×1080 needs 8,294,400 bytes and gets a 12,441,600-byte
                    // slot. Math.Min keeps the grown size within int range.
                    if (_decodedImages[_currentDecodedBuffer].Data == null
                        || _decodedImages[_currentDecodedBuffer].Data.Length < bufferSize)
                    {
                        _decodedImages[_currentDecodedBuffer].Data = new byte[(int)Math.Min(bufferSize * 1.5, int.MaxValue)];
                    }

                    fixed (byte* pSource = _currentBuffer)
                    {
                        bool resized = true;

                        // If the buffer is too small for the image, retry once with the size the decoder asks for.
                        int decodeResult = 0;
                        while (true)
                        {
                            fixed (byte* pTarget = _decodedImages[_currentDecodedBuffer].Data)
                            {
                                decodeResult = _jpegDecompressor.Decompress((IntPtr)pSource, (int)_currentFrameSize,
                                    (IntPtr)pTarget, _decodedImages[_currentDecodedBuffer].Data.Length);
                            }

                            // A positive result is taken as the size the decoder needs. The slot
                            // is replaced with at least that many bytes and decoding runs once
                            // more. Zero or a negative result ends the loop.
                            if (decodeResult <= 0 || !resized)
                                break;
                            _decodedImages[_currentDecodedBuffer].Data = new byte[Math.Max(decodeResult, bufferSize)];
                            resized = false;
                        }

                        // Any nonzero result drops this frame without publishing it, so the
                        // previously ready slot keeps showing.
                        if (decodeResult != 0)
                            continue;
                    }

                    // Publishing under the lock changes the slot index and id together, as
                    // ShowImage reads them.
                    lock (_sync)
                    {
                        _readyBuffer = _currentDecodedBuffer;
                        _decodedFrameId++;

                        // Already scheduled? Wait for display
                        if (_showImagePending)
                            continue;

                        _showImagePending = true;
                    }

                    // BeginInvoke queues ShowImage without waiting. Several decodes may finish
                    // before it runs, and it then shows only the latest.
                    Dispatcher.BeginInvoke(new Action(ShowImage));
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Failed to decode image");
                    _lastError = exception;
                }
            }
        }

        /// <summary>
        /// Called by FrameReceived and directly by StreamChanged with the stream's current frame,
        /// which may be null.
        /// </summary>
        void OnNewFrame(object sender, DeviceDataFrame e)
        {
            lock (_sync)
            {
                // A Clear frame drops the pending frame and blanks the image, then is still queued
                // below if it carries data.
                if (e != null && e.Clear)
                {
                    Reset();
                    ClearImage();
                }

                if (_streamInfo == null)
                    return;

                // The added reference keeps the frame data alive after the event returns. Every
                // path after it either releases it or hands it to _pendingFrame.
                if (e?.FrameData == null || !e.FrameData.TryAddReference())
                {
                    return;
                }

                // Reject empty/0-size frames
                using (Stream stream = e.FrameData.GetStream())
                {
                    if (stream.Length == 0)
                    {
                        e.FrameData.Release();
                        return;
                    }
                }

                e.StartProcessingTs = DateTime.UtcNow;

                // Only the newest frame is kept: an older undecoded one is released and replaced,
                // so a slow decoder skips frames rather than queuing them.
                _pendingFrame?.FrameData.Release();
                _pendingFrame = (CameraDataFrame)e;
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// Averages the colour around a point given as a fraction of the bitmap size, clamping the
        /// square window at the edges. Returns null when no WriteableBitmap is shown.
        /// </summary>
        public Color? GetColor(Point relativeLocation, int averagingWindow)
        {
            var writeableBitmap = Source as WriteableBitmap;
            if (writeableBitmap == null)
                return null;

            // Halved to a radius. A window of 5 at (0.5, 0.5) on 100×100 gives centre (50, 50) and
            // the 5×5 block 48–52, averaged over 25 pixels.
            averagingWindow /= 2;
            relativeLocation = new Point(relativeLocation.X * writeableBitmap.PixelWidth, relativeLocation.Y * writeableBitmap.PixelHeight);
            int minX = (int)Math.Max(0, relativeLocation.X - averagingWindow);
            int maxX = (int)Math.Min(writeableBitmap.PixelWidth - 1, relativeLocation.X + averagingWindow);
            int minY = (int)Math.Max(0, relativeLocation.Y - averagingWindow);
            int maxY = (int)Math.Min(writeableBitmap.PixelHeight - 1, relativeLocation.Y + averagingWindow);

            int[] pixels = new int[(maxX - minX + 1) * (maxY - minY + 1)];
            writeableBitmap.CopyPixels(new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1), pixels, (maxX - minX + 1) * 4, 0);
            int r = 0, g = 0, b = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                // Each int holds one Bgra32 pixel read little-endian, so bits 16–23 are red, 8–15
                // green and 0–7 blue; alpha is ignored.
                r += (pixels[i] >> 16) & 0xFF;
                g += (pixels[i] >> 8) & 0xFF;
                b += (pixels[i] >> 0) & 0xFF;
            }

            return Color.FromRgb((byte)(r / pixels.Length), (byte)(g / pixels.Length), (byte)(b / pixels.Length));
        }

        /// <summary>
        /// Every caller holds _sync. It releases only the pending frame; a frame the decoder has
        /// taken stays with the decoder thread.
        /// </summary>
        void Reset()
        {
            _pendingFrame?.FrameData.Release();
            _pendingFrame = null;
        }

        /// <summary>
        /// Zeroing every byte makes all pixels transparent black while keeping the bitmap for
        /// reuse. With no bitmap yet, Source is cleared instead.
        /// </summary>
        void ClearImage()
        {
            _currentFrameNumber = null;
            if (_output != null)
            {
                _output.Lock();
                Interop.MemSet(_output.BackBuffer, 0, _output.BackBufferStride * _output.PixelHeight);
                _output.AddDirtyRect(new Int32Rect(0, 0, _output.PixelWidth, _output.PixelHeight));
                _output.Unlock();
            }
            else
            {
                Source = null;
            }
        }
        /// <summary>
        /// Runs under _sync and unsubscribes the old stream before clearing state. It passes the
        /// new stream's current frame to OnNewFrame before subscribing, so the display does not
        /// wait for the next FrameReceived. Monitor locks are reentrant, so that nested call may
        /// take _sync again.
        /// </summary>
        static void StreamChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            FrameDisplay frameDisplay = (FrameDisplay)sender;
            lock (frameDisplay._sync)
            {
                VideoStreamInfo camera = (VideoStreamInfo)args.NewValue;

                if (frameDisplay._streamInfo != null)
                {
                    frameDisplay._streamInfo.FrameReceived -= frameDisplay.OnNewFrame;
                }

                frameDisplay._streamInfo = camera;
                frameDisplay.Reset();
                frameDisplay.ClearImage();

                if (frameDisplay._streamInfo == null)
                {
                    frameDisplay.LayoutTransform = null;
                    frameDisplay._currentRotatation = 0;
                }

                if (frameDisplay._streamInfo != null)
                {
                    var currentFrame = camera.CurrentFrame;
                    frameDisplay.OnNewFrame(null, currentFrame);
                    frameDisplay._streamInfo.FrameReceived += frameDisplay.OnNewFrame;
                }
            }
        }

        public event EventHandler<FrameRenderedEventArgs> FrameRendered;

        protected virtual void OnFrameRendered(FrameRenderedEventArgs e)
        {
            FrameRendered?.Invoke(this, e);
        }
    }
}
