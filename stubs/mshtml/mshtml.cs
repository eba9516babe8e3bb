// Stand-in for the Windows mshtml interop assembly (the Internet Explorer document object model),
// which NuGet does not serve. It holds only the interfaces and members that NORVAVAN calls; on Windows
// the real interop assembly takes its place, and the WebBrowser control hands out the real objects.
namespace mshtml
{
    public interface IHTMLDocument3
    {
        IHTMLElement getElementById(string v);
    }

    public interface IHTMLElement
    {
        IHTMLStyle style { get; }
        string innerHTML { get; set; }
        string innerText { get; set; }
        dynamic children { get; }
        int offsetWidth { get; }
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
    }

    public interface IHTMLStyle
    {
        string display { get; set; }
        string width { get; set; }
        string height { get; set; }
        string backgroundColor { get; set; }
    }

    public interface IHTMLInputElement
    {
        string value { get; set; }
    }

    public interface IHTMLSelectElement
    {
        int selectedIndex { get; set; }
        string value { get; set; }
    }

    public interface IHTMLButtonElement
    {
        bool disabled { get; set; }
    }

    public interface HTMLInputElement : IHTMLInputElement
    {
    }

    public interface HTMLSelectElement : IHTMLSelectElement
    {
    }
}
