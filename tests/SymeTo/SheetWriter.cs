/*
 * Builds a one-page .apw file byte by byte from a list of boxes, with every number big-endian. The
 * file holds a 0x200-byte header, a 16-byte page record, then one 10-byte frame for each box that
 * points at its shape and its action. After those come the shapes, the actions, a 34-byte picture
 * record and the PNG bytes. Write computes every offset up front from the box count and the action
 * lengths, so the sections must be appended in exactly that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests.SymeTo
{
    /// <summary>One box of a sheet: its corners in image pixels and its action.</summary>
    public class SheetBox
    {
        /// <summary>
        /// The corners are written as 16-bit values, so they must lie within 0..65535.
        /// </summary>
        public int X0, Y0, X1, Y1;
        /// <summary>
        /// Type picks the record layout in Action. Group, Score and Property are written only by
        /// the layouts that carry them.
        /// </summary>
        public ushort Shape = 1, Type, Group, Score, Property;
        public string Text = "";
    }

    /// <summary>Writes an answer sheet (.apw) in the layout APWUtil.LoadAPW reads: big-endian, one page.</summary>
    public static class SheetWriter
    {
        public const int ImageWidth = 620, ImageHeight = 877, Dpi = 75; // A4; 8 paper units (600 dpi) a pixel

        /// <summary>
        /// Keeps the low 16 bits, high byte first: for example 620 (0x26C) becomes 0x02, 0x6C.
        /// </summary>
        static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
        /// <summary>
        /// Takes a long so that offsets can be passed directly; any bits above 32 are dropped.
        /// </summary>
        static byte[] U32(long v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        static byte[] Action(SheetBox b)
        {
            // The text is UTF-16 little-endian behind a byte-order mark, and its length is counted
            // in bytes. For example "A" becomes FF FE 41 00, a length of 4. Empty text writes
            // length 0 with no bytes.
            byte[] text = b.Text == "" ? new byte[0] : Encoding.Unicode.GetBytes("\uFEFF" + b.Text);
            switch (b.Type)
            {
                case 0x01: return Cat(U16(b.Type), U16(0), U16(0), U16(0), U16(b.Score), U16(b.Property), U32(text.Length), text);
                case 0x11: return Cat(U16(b.Type), U16(b.Group), U16(0), U16(0), U16(b.Score), U16(b.Property), U32(text.Length), text);
                // A group score record holds only its group and score, so no property or text is
                // written.
                case 0x12: return Cat(U16(b.Type), U16(b.Group), U16(b.Score));
                case 0x13: case 0x14: return Cat(U16(b.Type), U32(text.Length), text);
                // Any other type, such as the 0x15 answer-end box, writes only its type.
                default: return U16(b.Type);
            }
        }

        /// <summary>The sheet's picture: white, each box in light gray, a red mark at the top left.</summary>
        static byte[] Picture(IList<SheetBox> boxes)
        {
            using (var bitmap = new Bitmap(ImageWidth, ImageHeight))
            using (var g = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, 10, 10, 30, 30);
                foreach (var b in boxes)
                    g.DrawRectangle(Pens.Gray, b.X0, b.Y0, b.X1 - b.X0, b.Y1 - b.Y0);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static void Write(string path, IList<SheetBox> boxes)
        {
            int n = boxes.Count;
            byte[] image = Picture(boxes);
            // For the six sample boxes this gives frames at 0x210 (528), shapes at 528 + 60 = 588
            // and actions at 588 + 72 = 660.
            long frames = 0x210, shapes = frames + 10 * n, actions = shapes + 12 * n;
            var actionBytes = boxes.Select(Action).ToList();
            // The sample actions take 6 + 20 + 16 + 22 + 16 + 2 = 82 bytes. The picture record
            // therefore starts at 742, and the PNG starts 34 bytes later at 776.
            long imageAction = actions + actionBytes.Sum(a => a.Length), imageData = imageAction + 34;

            var file = new List<byte>(new byte[0x200]);
            // Replaces 8 of the 512 zero bytes at offset 100 with 1 and 0x200, so the header stays
            // exactly 0x200 bytes and the page record begins at 0x200.
            file.RemoveRange(100, 8);
            file.InsertRange(100, Cat(U32(1), U32(0x200)));
            file.AddRange(Cat(U32(0), U32(n), U32(frames), U32(imageAction)));
            long at = actions;
            for (int i = 0; i < n; i++)
            {
                // Each frame holds the shape offset, the 12-byte shape length and the action
                // offset. The running total keeps every frame in step with the variable-length
                // actions.
                file.AddRange(Cat(U32(shapes + 12 * i), U16(12), U32(at)));
                at += actionBytes[i].Length;
            }
            foreach (var b in boxes)
                file.AddRange(Cat(U16(b.Shape), U16(2), U16(b.X0), U16(b.Y0), U16(b.X1), U16(b.Y1)));
            actionBytes.ForEach(file.AddRange);
            // This record must be exactly 34 bytes, matching the +34 above. It holds the image
            // size and dpi, the PNG offset and length, and the paper size.
            file.AddRange(Cat(U16(0x0f), U16(1), U16(0), U16(0), U16(0),
                U16(ImageWidth), U16(ImageHeight), U16(Dpi), U32(imageData), U32(image.Length), U16(1),
                U32(4961), U32(7016)));
            file.AddRange(image);
            // Any existing file at the path is replaced.
            File.WriteAllBytes(path, file.ToArray());
        }

        /// <summary>The sample sheet: a group's score box, a question in that group, a blank, a number and a path box, the answer end.</summary>
        public static readonly SheetBox[] Sample =
        {
            new SheetBox { X0 = 400, Y0 = 100, X1 = 560, Y1 = 160, Type = 0x12, Group = 1, Score = 5 },
            new SheetBox { X0 = 60, Y0 = 100, X1 = 300, Y1 = 160, Type = 0x11, Group = 1, Property = 4, Text = "A" },
            new SheetBox { X0 = 60, Y0 = 200, X1 = 300, Y1 = 260, Type = 0x01, Score = 2, Property = 3 },
            new SheetBox { X0 = 60, Y0 = 300, X1 = 300, Y1 = 360, Type = 0x01, Score = 4, Property = 1, Text = "11" },
            new SheetBox { X0 = 60, Y0 = 400, X1 = 300, Y1 = 460, Type = 0x01, Score = 3, Property = 4 },
            new SheetBox { X0 = 450, Y0 = 780, X1 = 600, Y1 = 860, Type = 0x15 },
        };
    }
}
