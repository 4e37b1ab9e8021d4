// Stand-in for Mono.Android's Java.Lang, Java.Nio and Java.IO types used by the app.
using Android.Runtime;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }
}

namespace Java.Lang
{
    public class Object : IJavaObject
    {
        private static long _nextHandle;

        public Object() => Handle = new IntPtr(Interlocked.Increment(ref _nextHandle));

        /// <summary>
        /// The ownership argument is ignored here; in Mono.Android it decides how the JNI reference
        /// is taken over.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer)
            => Handle = handle != IntPtr.Zero ? handle : new IntPtr(Interlocked.Increment(ref _nextHandle));

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing does nothing in this stub, so Handle stays set; Mono.Android releases the JNI
        /// reference and sets Handle to zero.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }

    public interface ICharSequence : IJavaObject
    {
    }

    public sealed class String : Object, ICharSequence
    {
        private readonly string _value;
        public String(string value) => _value = value;
        public override string ToString() => _value;
    }

    public sealed class Class : Object
    {
        private Class(System.Type type) => Type = type;
        public System.Type Type { get; }
        public static Class FromType(System.Type type) => new(type);
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    // Holds a plain .NET value (number, flag) where the platform hands out a boxed Java object.
    internal sealed class Boxed : Object, Android.Content.IParcelable
    {
        public Boxed(object value) => Value = value;
        public object Value { get; }
        public override string ToString() => Value.ToString() ?? "";
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        /// <summary>
        /// GetFullPath also resolves "." and ".." segments, which Java's getAbsolutePath leaves in
        /// the path.
        /// </summary>
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
    }
}

namespace Java.Nio
{
    public sealed class ByteOrder : Java.Lang.Object
    {
        private ByteOrder(bool little) => IsLittle = little;
        internal bool IsLittle { get; }
        public static ByteOrder LittleEndian { get; } = new(true);
        public static ByteOrder BigEndian { get; } = new(false);
    }

    public abstract class Buffer : Java.Lang.Object
    {
        protected Buffer(int capacity)
        {
            Capacity = capacity;
            LimitValue = capacity;
        }

        protected int Capacity { get; }
        protected int PositionValue;
        protected int LimitValue;

        public int Remaining() => LimitValue - PositionValue;

        public Buffer Position(int newPosition)
        {
            // A bad position throws ArgumentOutOfRangeException here, not Java's
            // IllegalArgumentException; Limit below does the same.
            if (newPosition < 0 || newPosition > LimitValue)
                throw new ArgumentOutOfRangeException(nameof(newPosition));
            PositionValue = newPosition;
            return this;
        }

        public Buffer Limit(int newLimit)
        {
            if (newLimit < 0 || newLimit > Capacity)
                throw new ArgumentOutOfRangeException(nameof(newLimit));
            LimitValue = newLimit;
            if (PositionValue > newLimit)
                PositionValue = newLimit;
            return this;
        }

        public Buffer Clear()
        {
            PositionValue = 0;
            LimitValue = Capacity;
            return this;
        }
    }

    public sealed class ByteBuffer : Buffer
    {
        private readonly byte[] _data;
        private bool _little;

        private ByteBuffer(byte[] data) : base(data.Length) => _data = data;

        public static ByteBuffer Allocate(int capacity) => new(new byte[capacity]);

        internal byte[] Array => _data;
        internal int CurrentPosition => PositionValue;

        public ByteBuffer Order(ByteOrder order)
        {
            _little = order.IsLittle;
            return this;
        }

        public ByteBuffer Get(byte[] dst, int offset, int length)
        {
            // Java throws BufferUnderflowException here, and BufferOverflowException for writes;
            // this stub throws InvalidOperationException with that name as its message.
            if (length > Remaining())
                throw new InvalidOperationException("BufferUnderflowException");
            System.Array.Copy(_data, PositionValue, dst, offset, length);
            PositionValue += length;
            return this;
        }

        // Writes bytes at the current position (what a producer such as the extractor does).
        internal void Put(byte[] src, int offset, int length)
        {
            if (length > Remaining())
                throw new InvalidOperationException("BufferOverflowException");
            System.Array.Copy(src, offset, _data, PositionValue, length);
            PositionValue += length;
        }

        public FloatBuffer AsFloatBuffer()
            => new(_data, PositionValue, (LimitValue - PositionValue) / 4, _little);
    }

    public sealed class FloatBuffer : Buffer
    {
        private readonly byte[] _data;
        private readonly int _start;
        private readonly bool _little;

        internal FloatBuffer(byte[] data, int start, int count, bool little) : base(count)
        {
            _data = data;
            _start = start;
            _little = little;
        }

        public float Get()
        {
            if (Remaining() <= 0)
                throw new InvalidOperationException("BufferUnderflowException");
            var span = _data.AsSpan(_start + PositionValue * 4, 4);
            PositionValue++;
            return _little
                ? System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(span)
                : System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(span);
        }
    }
}

namespace Java.IO
{
    public class IOException : Exception
    {
        public IOException(string message) : base(message) { }
    }
}
