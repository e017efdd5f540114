// Stand-in for Star Micronics' StarIO Extension SDK (command builder), which is not served here.
// It builds an ESC/POS byte stream of the text and commands in the order they are appended;
// both emulations get that one command set.
using System.Collections.Generic;

namespace StarMicronics.StarIOExtension
{
    public enum Emulation { StarGraphic, EscPosMobile }

    public enum CodePageType { CP998 = 0 }

    public enum InternationalType { UK = 3 }

    public enum AlignmentPosition { Left = 0, Center = 1 }

    public enum CutPaperAction { PartialCutWithFeed = 66 }

    public static class StarIoExt
    {
        public static CommandBuilder CreateCommandBuilder(Emulation emulation) => new CommandBuilder();
    }

    public class CommandBuilder
    {
        private const byte Esc = 0x1b, Gs = 0x1d;
        private readonly List<byte> commands = new List<byte>();

        public byte[] Commands => commands.ToArray();

        public void BeginDocument() => Add(Esc, (byte)'@');

        public void EndDocument() { }

        public void AppendCodePage(CodePageType codePage) => Add(Esc, (byte)'t', (byte)codePage);

        public void AppendInternational(InternationalType international) => Add(Esc, (byte)'R', (byte)international);

        public void AppendCharacterSpace(int space) => Add(Esc, (byte)' ', (byte)space);

        public void AppendAlignment(AlignmentPosition position) => Add(Esc, (byte)'a', (byte)position);

        public void AppendMultipleHeight(int height) => Add(Gs, (byte)'!', (byte)(height - 1));

        public void AppendMultipleHeight(byte[] data, int height)
        {
            AppendMultipleHeight(height);
            Append(data);
            AppendMultipleHeight(1);
        }

        public void AppendEmphasis(byte[] data) => Around(data, Esc, (byte)'E');

        public void AppendInvert(byte[] data) => Around(data, Gs, (byte)'B');

        public void AppendCutPaper(CutPaperAction action) => Add(Gs, (byte)'V', (byte)action, 0);

        public void Append(byte[] data) => commands.AddRange(data);

        private void Around(byte[] data, byte prefix, byte command)
        {
            Add(prefix, command, 1);
            Append(data);
            Add(prefix, command, 0);
        }

        private void Add(params byte[] bytes) => commands.AddRange(bytes);
    }
}
