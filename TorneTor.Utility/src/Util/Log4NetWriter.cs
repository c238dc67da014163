/*
 * Adapts a log4net logger to TextWriter so System.CommandLine output becomes log entries.
 * Characters collect in a buffer until a newline, and the buffered line is then logged at error or
 * info level depending on isError. Flush logs any partial line still in the buffer.
 */
using log4net;
using System.Text;

namespace TorneTor.Utility.Util;

internal class Log4NetWriter : TextWriter
{
    private readonly ILog _logger;
    private readonly bool _isError;
    public override Encoding Encoding { get; } = Encoding.UTF8;

    private readonly StringBuilder _buffer = new();

    public Log4NetWriter(ILog logger, bool isError)
    {
        _logger = logger;
        _isError = isError;
    }

    public override void Write(char value)
    {
        // Only '\n' ends a line; a preceding '\r' is appended and stays part of the logged text.
        if (value == '\n')
        {
            FlushLine();
            return;
        }
        _buffer.Append(value);
    }
        
    public override void Write(string? value)
    {
        if (value == null)
        {
            return;
        }

        for (var i = 0; i < value.Length; i++)
        {
            // Each character is routed through Write(char), so embedded newlines split a string
            // into several log entries.
            Write(value[i]);
        }
    }
            
    /// <summary>
    /// Logs the value as a single entry without touching the buffer; FlushLine calls this for each
    /// completed line.
    /// </summary>
    public override void WriteLine(string? value)
    {
        if (_isError)
        {
            _logger.Error(value);
        }
        else
        {
            _logger.Info(value);
        }
    }

    private void FlushLine()
    {
        var line = _buffer.ToString();
        // The buffer is cleared before logging so the next line starts empty.
        _buffer.Clear();
        WriteLine(line);
    }

    public override void Flush()
    {
        // The check on length avoids logging an empty entry when nothing is pending.
        if (_buffer.Length > 0)
        {
            FlushLine();
        }
    }
}
