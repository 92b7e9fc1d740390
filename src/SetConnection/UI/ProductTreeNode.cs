/*
 * A tree-view node that carries a Product and a node type alongside its displayed text. Both are
 * fixed at construction and read back through read-only properties.
 */
using System;
using System.Windows.Forms;
using SetConnection.TalvaVel;

namespace SetConnection.UI
{
    public class ProductTreeNode : TreeNode
    {
        private Product mProduct;
        private PRODUCT_NODE_TYPE_E mNodeType;

        public ProductTreeNode(Product product, PRODUCT_NODE_TYPE_E nodeType, string description)
        {
            mProduct = product;
            mNodeType = nodeType;
            Text = description;
        }

        public Product Product
        {
            get { return mProduct; }
        }

        public PRODUCT_NODE_TYPE_E Type
        {
            get { return mNodeType; }
        }
    }
}
