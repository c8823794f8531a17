namespace Com.Dalbero.Ca.Esign.Properties
{
    /// <summary>
    /// 強類型資源類，用於查找本地化的字符串和圖片
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Com.Dalbero.Ca.Esign.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static global::System.Drawing.Bitmap bg
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("bg", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap eSign2
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("eSign2", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap b_01
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("b_01", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap mmt_logo_2
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("mmt_logo_2", resourceCulture))); }
        }
    }
}
