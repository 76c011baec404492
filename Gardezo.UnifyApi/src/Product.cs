/*
 * Names a product and gives its order, type and side.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class Product
    {
        public string Name { get; set; }
        public int Order { get; set; }
        public ProductType Type { get; set; }     
        public ProductSide Side { get; set; }
    }
}
