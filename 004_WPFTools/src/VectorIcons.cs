namespace WPFTools
{
    /// <summary>
    /// Path data in the WPF path mini-language, for Geometry.Parse. Both icons fit a 16 x 16 box.
    /// </summary>
    public static class VectorIcons
    {
        /// <summary>
        /// A tag: a label shape with a hole, used for leaf items.
        /// </summary>
        public static string TagIcon = "M 1,1 L 9,1 L 15,8 L 9,15 L 1,15 Z M 4,6 A 2,2 0 1 0 4,10 A 2,2 0 1 0 4,6 Z";

        /// <summary>
        /// A folder: a tab on top of a box, used for branches.
        /// </summary>
        public static string FolderIcon = "M 1,3 L 6,3 L 8,5 L 15,5 L 15,14 L 1,14 Z";
    }
}
