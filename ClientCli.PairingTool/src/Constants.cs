/*
 * Holds a Base64 string that Utils.Base64ToString decodes as UTF-8. The status verb and the help
 * screen print it as their heading.
 */
namespace ClientCli
{
    class Constants
    {
        public static string LogoBase64 = "ICBfICAgXyAgICAgICAgICAgXyAgICAgICAgICAgICAgICAgICAgICANCiB8IFwgfCB8ICAgICAgICAgfCB8ICAgICAgICAgICAgICAgICAgICAgDQogfCAgXHwgfCBfX18gIF9fX3wgfF9fICAgX18gXyBfIF9fICAgX19fIA0KIHwgLiBgIHwvIF8gXC8gX198ICdfIFwgLyBfYCB8ICdfIFwgLyBfIFwNCiB8IHxcICB8ICBfXy9cX18gXCB8IHwgfCAoX3wgfCB8IHwgfCAgX18vDQogfF98IFxffFxfX198fF9fXy9ffCB8X3xcX18sX3xffCB8X3xcX19ffA0KICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICANCiAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAg";
    }
}
