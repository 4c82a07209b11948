/*
 * One combo part: a name plus a byte image that starts empty.
 */
using System;
using System.Collections.Generic;

namespace ChipStudio
{
    public class ComboProjectPart
    {
        public string Name { get; set; }
        public List<Byte> Image { get; set; } = new List<byte>();
    }
}
