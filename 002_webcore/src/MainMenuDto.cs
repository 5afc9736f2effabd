/*
 * Menu reply: a tree of web access nodes, a not-modified flag and a modification time.
 */
using System;
using System.Collections.Generic;

namespace web_core
{
    public class MainMenuDto
    {
        public List<TreeNavigation.WebAccessNode> Tree;
        public bool IsNotModified;
        public DateTime ModificationTime;
    }
}
