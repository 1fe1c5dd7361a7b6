using System;

namespace SelnoNex.Terminal
{
    internal struct TermCell
    {
        /// <summary>
        /// Holds the whole character when it is not a surrogate pair.
        /// </summary>
        public char Char;          // базовая половина суррогатной пары (или сам символ)
        public char Low;           // хвост суррогатной пары, если Char - старшая
        /// <summary>
        /// A wide character fills two cells; the right one is marked here and its own char fields
        /// are not drawn.
        /// </summary>
        public bool Cont;          // ячейка-продолжение пары (правая половина, ширина 2)
        public int Fg;
        public int Bg;
        public bool Bold;
        public bool Inverse;
        public bool Underline;
    }

    public enum TermKey
    {
        None, Backspace, Tab, Escape, Enter,
        Up, Down, Left, Right, Home, End, Insert, Delete, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
