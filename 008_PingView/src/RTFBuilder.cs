using System;

namespace PingView
{
    public class RTFBuilder
    {
        public enum EColor { Black, Red, DarkGreen }
        public void Append(string s) { throw new NotImplementedException(); }
        public void AppendFormat(string sFormat, params object[] args) { throw new NotImplementedException(); }
        public void Bold() { throw new NotImplementedException(); }
        public void Color(EColor eColor) { throw new NotImplementedException(); }
        public void Mark() { throw new NotImplementedException(); }
        public void Unmark() { throw new NotImplementedException(); }
        public void NewLine() { throw new NotImplementedException(); }
        public void Tab() { throw new NotImplementedException(); }
    }
}
