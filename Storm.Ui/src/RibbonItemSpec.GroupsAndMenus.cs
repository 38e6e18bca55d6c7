namespace Storm.Ui
{
    /// <summary>
    /// Leaf spec that hands the name "checkBox" and a nullable id to the base constructor. Unlike
    /// the other specs here, it is not a composite.
    /// </summary>
    internal class RibbonCheckBoxSpec : RibbonItemSpec
    {
        public RibbonCheckBoxSpec(RibbonItemId? id) : base("checkBox", id)
        {
        }

        [RibbonItemAttribute("label")]
        public string Label { get; set; }
        /// <summary>
        /// Callback properties such as this one hold handler names as strings, not delegates.
        /// </summary>
        [RibbonItemAttribute("onAction")]
        public string OnActionHandler { get; set; }
        [RibbonItemAttribute("getPressed")]
        public string GetPressedHandler { get; set; }
        [RibbonItemAttribute("screentip")]
        public string Screentip { get; set; }
    }

    internal class RibbonGroupSpec : RibbonCompositeSpec
    {
        /// <summary>
        /// A group's id is not nullable. The specs for menu, ribbon and customUI instead take an
        /// optional id that defaults to null.
        /// </summary>
        public RibbonGroupSpec(RibbonItemId id) : base("group", id)
        {
        }

        /// <summary>
        /// Sets label, keytip and image in one call. When the image argument is left out, Image
        /// stays null.
        /// </summary>
        public RibbonGroupSpec(RibbonItemId id, string label, string keytip, string image = null) : base("group", id)
        {
            Label = label;
            Keytip = keytip;
            Image = image;
        }

        [RibbonItemAttribute("keytip")]
        public string Keytip { get; set; }
        [RibbonItemAttribute("label")]
        public string Label { get; set; }
        [RibbonItemAttribute("getVisible")]
        public string GetVisibleHandler { get; set; }
        [RibbonItemAttribute("image")]
        public string Image { get; set; }
    }

    internal class RibbonMenuSpec : RibbonCompositeSpec
    {
        public RibbonMenuSpec(RibbonItemId? id = null) : base("menu", id)
        {
        }

        [RibbonItemAttribute("label")]
        public string Label { get; set; }
    }

    internal class RibbonSpec : RibbonCompositeSpec
    {
        public RibbonSpec(RibbonItemId? id = null) : base("ribbon", id)
        {
        }
    }

    /// <summary>
    /// Composite spec under the name "customUI". Its two properties hold the names of the load and
    /// image-loading callbacks.
    /// </summary>
    internal class CustomUiSpec : RibbonCompositeSpec
    {
        public CustomUiSpec(RibbonItemId? id = null) : base("customUI", id)
        {
        }

        [RibbonItemAttribute("onLoad")]
        public string OnLoadHandler { get; set; }
        [RibbonItemAttribute("loadImage")]
        public string LoadImageHandler { get; set; }
    }
}
