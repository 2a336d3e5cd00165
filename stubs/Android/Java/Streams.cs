// Stand-in for java.io.InputStream/OutputStream and their file streams (Mono.Android's Java.IO), over
// System.IO.FileStream: Read returns -1 at the end as Java's does.
namespace Java.IO
{
    public abstract class InputStream
    {
        /// <summary>Reads up to buffer.Length bytes; -1 at the end of the stream.</summary>
        public abstract int Read(byte[] buffer);

        public abstract void Close();
    }

    public abstract class OutputStream
    {
        public abstract void Write(byte[] buffer, int offset, int count);

        public abstract void Close();
    }

    public class FileInputStream : InputStream
    {
        readonly System.IO.FileStream stream;

        public FileInputStream(string path)
        {
            stream = System.IO.File.OpenRead(path);
        }

        public override int Read(byte[] buffer)
        {
            var read = stream.Read(buffer, 0, buffer.Length);
            return read == 0 && buffer.Length > 0 ? -1 : read;
        }

        public override void Close()
        {
            stream.Dispose();
        }
    }

    public class FileOutputStream : OutputStream
    {
        readonly System.IO.FileStream stream;

        public FileOutputStream(File file)
        {
            stream = new System.IO.FileStream(file.Path, System.IO.FileMode.Create);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public override void Close()
        {
            stream.Dispose();
        }
    }
}
