/*
 * Loads a TensorFlow Lite sound-event model through its C API and runs inference on demand.
 * TryCreate builds the model, options, XNNPACK delegate and interpreter in that order. It checks
 * that the first input is a FLOAT32 tensor and looks for a FLOAT32 output whose last dimension
 * holds the class scores. Only when every check passes does it hand the native handles to a new
 * instance; otherwise it frees them and returns an error string instead of throwing. TryClassify
 * fits a waveform into a fixed input buffer, invokes the interpreter and averages the per-frame
 * scores into one reusable array. TryClassify and Dispose share one lock, so handles are never
 * freed during an inference.
 */
#nullable enable
using System;
using System.Runtime.InteropServices;

namespace ZalreLia.Audio.Recognition;

internal sealed class LiteRtYamnetClassifier : IDisposable
{
    private const int ClassCount = 521;
    /// <summary>
    /// TfLite element-type code for FLOAT32, compared against TfLiteTensorType results.
    /// </summary>
    private const int Float32Type = 1;
    /// <summary>
    /// Status code the C API returns on success from AllocateTensors and Invoke.
    /// </summary>
    private const int Ok = 0;

    /// <summary>
    /// Owned native handles, freed together in Dispose, interpreter first.
    /// </summary>
    private IntPtr _model;
    private IntPtr _options;
    private IntPtr _interpreter;
    private IntPtr _xnnpackDelegate;
    /// <summary>
    /// Tensor handles belong to the interpreter: Dispose only zeroes them and never deletes them on
    /// their own.
    /// </summary>
    private IntPtr _inputTensor;
    private IntPtr _scoreTensor;
    /// <summary>
    /// Staging buffer sized to the input tensor's element count; TryClassify pads or trims each
    /// waveform to this length.
    /// </summary>
    private readonly float[] _inputBuffer;
    /// <summary>
    /// Flat copy of the whole score tensor, frame after frame, each frame holding ClassCount
    /// scores.
    /// </summary>
    private readonly float[] _rawScores;
    private readonly int _scoreFrameCount;
    /// <summary>
    /// Averaged result handed back by TryClassify; the same array is overwritten on every
    /// successful call.
    /// </summary>
    private readonly float[] _scores = new float[ClassCount];
    /// <summary>
    /// Serializes TryClassify and Dispose, so inference never runs on freed handles and the shared
    /// buffers are never filled by two calls at once.
    /// </summary>
    private readonly object _nativeSync = new();
    private bool _disposed;

    private LiteRtYamnetClassifier(
        IntPtr model,
        IntPtr options,
        IntPtr interpreter,
        IntPtr xnnpackDelegate,
        IntPtr inputTensor,
        IntPtr scoreTensor,
        int inputSampleCount,
        int scoreFrameCount)
    {
        _model = model;
        _options = options;
        _interpreter = interpreter;
        _xnnpackDelegate = xnnpackDelegate;
        _inputTensor = inputTensor;
        _scoreTensor = scoreTensor;
        _inputBuffer = new float[inputSampleCount];
        _scoreFrameCount = scoreFrameCount;
        // For example, 3 score frames give a raw buffer of 1,563 floats.
        _rawScores = new float[scoreFrameCount * ClassCount];
    }

    /// <summary>
    /// Number of samples a waveform needs to fill the model input without zero padding or trimming.
    /// </summary>
    public int InputSampleCount => _inputBuffer.Length;

    /// <summary>
    /// Returns false with error set, rather than throwing, when the file is missing, the native
    /// library can't be loaded or the model lacks the expected tensors; classifier is non-null only
    /// when true is returned.
    /// </summary>
    public static bool TryCreate(
        string modelPath,
        out LiteRtYamnetClassifier? classifier,
        out string? error)
    {
        classifier = null;
        error = null;

        if (string.IsNullOrWhiteSpace(modelPath) || !System.IO.File.Exists(modelPath))
        {
            error = "LiteRT YAMNet model was not found.";
            return false;
        }

        // Handles stay in locals until the instance is built, so the finally block can free
        // whatever a failed step left behind.
        var model = IntPtr.Zero;
        var options = IntPtr.Zero;
        var interpreter = IntPtr.Zero;
        var xnnpackDelegate = IntPtr.Zero;
        try
        {
            model = NativeMethods.TfLiteModelCreateFromFile(modelPath);
            if (model == IntPtr.Zero)
                throw new InvalidOperationException("LiteRT could not load the YAMNet model.");

            options = NativeMethods.TfLiteInterpreterOptionsCreate();
            if (options == IntPtr.Zero)
                throw new InvalidOperationException("LiteRT could not create interpreter options.");

            // Inference runs on one thread, and the delegate below is also created with one.
            NativeMethods.TfLiteInterpreterOptionsSetNumThreads(options, 1);

            xnnpackDelegate = NativeMethods.YYTfLiteXnnpackDelegateCreate(1);
            if (xnnpackDelegate == IntPtr.Zero)
                throw new InvalidOperationException("LiteRT could not create the XNNPACK delegate.");
            NativeMethods.TfLiteInterpreterOptionsAddDelegate(options, xnnpackDelegate);

            interpreter = NativeMethods.TfLiteInterpreterCreate(model, options);
            if (interpreter == IntPtr.Zero)
                throw new InvalidOperationException("LiteRT could not create the interpreter.");

            // Tensors must be allocated before their types, sizes and data pointers are read
            // below.
            if (NativeMethods.TfLiteInterpreterAllocateTensors(interpreter) != Ok)
                throw new InvalidOperationException("LiteRT could not allocate tensors.");

            if (NativeMethods.TfLiteInterpreterGetInputTensorCount(interpreter) < 1)
                throw new InvalidOperationException("LiteRT YAMNet has no input tensor.");

            var inputTensor = NativeMethods.TfLiteInterpreterGetInputTensor(interpreter, 0);
            if (inputTensor == IntPtr.Zero || NativeMethods.TfLiteTensorType(inputTensor) != Float32Type)
                throw new InvalidOperationException("LiteRT YAMNet input tensor is not FLOAT32.");

            // checked turns an oversized byte count into an OverflowException, which the general
            // catch reports as the error.
            var inputBytes = checked((int)NativeMethods.TfLiteTensorByteSize(inputTensor));
            // A size that is not a whole number of floats can't be mapped onto the float input
            // buffer.
            if (inputBytes <= 0 || inputBytes % sizeof(float) != 0)
                throw new InvalidOperationException("LiteRT YAMNet input tensor size is invalid.");

            var scoreTensor = IntPtr.Zero;
            var scoreFrameCount = 0;
            var outputCount = NativeMethods.TfLiteInterpreterGetOutputTensorCount(interpreter);
            // Takes the first FLOAT32 output whose last dimension equals ClassCount and whose
            // element count is a whole multiple of it; every other output is skipped.
            for (var outputIndex = 0; outputIndex < outputCount; outputIndex++)
            {
                var tensor = NativeMethods.TfLiteInterpreterGetOutputTensor(interpreter, outputIndex);
                if (tensor == IntPtr.Zero || NativeMethods.TfLiteTensorType(tensor) != Float32Type)
                    continue;

                var dimensions = NativeMethods.TfLiteTensorNumDims(tensor);
                if (dimensions < 1 || NativeMethods.TfLiteTensorDim(tensor, dimensions - 1) != ClassCount)
                    continue;

                var scoreCount = checked((int)NativeMethods.TfLiteTensorByteSize(tensor)) / sizeof(float);
                if (scoreCount < ClassCount || scoreCount % ClassCount != 0)
                    continue;

                scoreTensor = tensor;
                // Example: a 1,563-float tensor gives 3 score frames; a 521-float tensor gives 1.
                scoreFrameCount = scoreCount / ClassCount;
                break;
            }

            if (scoreTensor == IntPtr.Zero)
                throw new InvalidOperationException("LiteRT YAMNet score output (521 classes) was not found.");

            classifier = new LiteRtYamnetClassifier(
                model,
                options,
                interpreter,
                xnnpackDelegate,
                inputTensor,
                scoreTensor,
                inputBytes / sizeof(float),
                scoreFrameCount);
            // The instance now owns the handles; zeroing the locals keeps the finally block from
            // freeing what it just received.
            model = IntPtr.Zero;
            options = IntPtr.Zero;
            interpreter = IntPtr.Zero;
            xnnpackDelegate = IntPtr.Zero;
            return true;
        }
        catch (DllNotFoundException ex)
        {
            // Raised at the first P/Invoke when tensorflowlite_c.dll can't be found or loaded.
            error = "LiteRT native runtime was not found: " + ex.Message;
        }
        catch (BadImageFormatException ex)
        {
            // Raised when the DLL is built for a different process architecture.
            error = "LiteRT native runtime architecture does not match: " + ex.Message;
        }
        catch (EntryPointNotFoundException ex)
        {
            // Raised when the DLL lacks one of the functions declared in NativeMethods.
            error = "LiteRT native runtime is incompatible: " + ex.Message;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Frees in reverse creation order, so the interpreter goes before the delegate,
            // options and model it was built from; after success all locals are zero and nothing
            // is freed.
            if (interpreter != IntPtr.Zero)
                NativeMethods.TfLiteInterpreterDelete(interpreter);
            if (xnnpackDelegate != IntPtr.Zero)
                NativeMethods.YYTfLiteXnnpackDelegateDelete(xnnpackDelegate);
            if (options != IntPtr.Zero)
                NativeMethods.TfLiteInterpreterOptionsDelete(options);
            if (model != IntPtr.Zero)
                NativeMethods.TfLiteModelDelete(model);
        }

        return false;
    }

    /// <summary>
    /// Returns false when disposed, when given a null or empty waveform, or when the runtime
    /// reports a failure. On true, scores points at the instance's own array, which the next
    /// successful call overwrites, so a caller that keeps the values must copy them.
    /// </summary>
    public bool TryClassify(float[] waveform, out float[]? scores)
    {
        lock (_nativeSync)
        {
            scores = null;
            if (_disposed || waveform == null || waveform.Length == 0)
                return false;

            // Right-aligns the newest samples. With a 10,000-sample input buffer, a 12,000-sample
            // waveform copies only its last 10,000 samples. A 4,000-sample waveform is copied to
            // index 6,000 after the first 6,000 slots are zeroed.
            var copyCount = Math.Min(waveform.Length, _inputBuffer.Length);
            var sourceIndex = waveform.Length - copyCount;
            var destinationIndex = _inputBuffer.Length - copyCount;
            Array.Clear(_inputBuffer, 0, destinationIndex);
            Array.Copy(waveform, sourceIndex, _inputBuffer, destinationIndex, copyCount);

            var inputData = NativeMethods.TfLiteTensorData(_inputTensor);
            if (inputData == IntPtr.Zero)
                return false;

            // Writes the floats straight into the tensor memory that the interpreter owns.
            Marshal.Copy(_inputBuffer, 0, inputData, _inputBuffer.Length);
            // On failure the output is left unread and scores stays null.
            if (NativeMethods.TfLiteInterpreterInvoke(_interpreter) != Ok)
                return false;

            var outputData = NativeMethods.TfLiteTensorData(_scoreTensor);
            if (outputData == IntPtr.Zero)
                return false;

            Marshal.Copy(outputData, _rawScores, 0, _rawScores.Length);
            // Sums each class over all frames, then divides by the frame count: frame scores 0.2
            // and 0.6 for one class give 0.4.
            Array.Clear(_scores, 0, _scores.Length);
            for (var frame = 0; frame < _scoreFrameCount; frame++)
            {
                var frameOffset = frame * ClassCount;
                for (var classIndex = 0; classIndex < ClassCount; classIndex++)
                    _scores[classIndex] += _rawScores[frameOffset + classIndex];
            }

            // A single frame already is its own mean, so the division is skipped.
            if (_scoreFrameCount > 1)
            {
                var divisor = (float)_scoreFrameCount;
                for (var classIndex = 0; classIndex < _scores.Length; classIndex++)
                    _scores[classIndex] /= divisor;
            }

            scores = _scores;
            return true;
        }
    }

    /// <summary>
    /// Repeated calls do nothing; a later TryClassify sees _disposed and returns false.
    /// </summary>
    public void Dispose()
    {
        lock (_nativeSync)
        {
            if (_disposed)
                return;
            _disposed = true;

            // Same reverse order as the cleanup in TryCreate.
            if (_interpreter != IntPtr.Zero)
                NativeMethods.TfLiteInterpreterDelete(_interpreter);
            if (_xnnpackDelegate != IntPtr.Zero)
                NativeMethods.YYTfLiteXnnpackDelegateDelete(_xnnpackDelegate);
            if (_options != IntPtr.Zero)
                NativeMethods.TfLiteInterpreterOptionsDelete(_options);
            if (_model != IntPtr.Zero)
                NativeMethods.TfLiteModelDelete(_model);

            // Zeroed so the instance keeps no pointer to freed native memory.
            _interpreter = IntPtr.Zero;
            _xnnpackDelegate = IntPtr.Zero;
            _options = IntPtr.Zero;
            _model = IntPtr.Zero;
            _inputTensor = IntPtr.Zero;
            _scoreTensor = IntPtr.Zero;
        }
    }

    /// <summary>
    /// P/Invoke declarations for the LiteRT C API, all using the C library's cdecl calling
    /// convention.
    /// </summary>
    private static class NativeMethods
    {
        private const string LibraryName = "tensorflowlite_c.dll";

        /// <summary>
        /// The path is marshalled as UTF-8, so non-ASCII paths are passed as UTF-8 bytes.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr TfLiteModelCreateFromFile(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string modelPath);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void TfLiteModelDelete(IntPtr model);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr TfLiteInterpreterOptionsCreate();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void TfLiteInterpreterOptionsDelete(IntPtr options);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void TfLiteInterpreterOptionsSetNumThreads(IntPtr options, int threads);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void TfLiteInterpreterOptionsAddDelegate(IntPtr options, IntPtr delegateHandle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr YYTfLiteXnnpackDelegateCreate(int numberOfThreads);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void YYTfLiteXnnpackDelegateDelete(IntPtr delegateHandle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr TfLiteInterpreterCreate(IntPtr model, IntPtr optionalOptions);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void TfLiteInterpreterDelete(IntPtr interpreter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteInterpreterAllocateTensors(IntPtr interpreter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteInterpreterInvoke(IntPtr interpreter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteInterpreterGetInputTensorCount(IntPtr interpreter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr TfLiteInterpreterGetInputTensor(IntPtr interpreter, int inputIndex);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteInterpreterGetOutputTensorCount(IntPtr interpreter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr TfLiteInterpreterGetOutputTensor(IntPtr interpreter, int outputIndex);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteTensorType(IntPtr tensor);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteTensorNumDims(IntPtr tensor);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteTensorDim(IntPtr tensor, int dimensionIndex);

        /// <summary>
        /// Returns size_t, hence UIntPtr; callers convert it with checked casts.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UIntPtr TfLiteTensorByteSize(IntPtr tensor);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr TfLiteTensorData(IntPtr tensor);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteTensorCopyFromBuffer(IntPtr tensor, IntPtr inputData, UIntPtr inputDataSize);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int TfLiteTensorCopyToBuffer(IntPtr outputTensor, IntPtr outputData, UIntPtr outputDataSize);
    }
}
