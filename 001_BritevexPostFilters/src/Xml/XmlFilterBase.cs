namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Base of the XML exchange filters: keeps the price calculator of the current connection.
    /// </summary>
    public abstract class XmlFilterBase : FilterBase
    {
        private XmlPriceCalcer _priceCalcer;

        /// <summary>
        /// Created on first use with the current connection and dropped when the connection closes.
        /// </summary>
        public XmlPriceCalcer PriceCalcer
        {
            get
            {
                if (_priceCalcer == null)
                    _priceCalcer = new XmlPriceCalcer(Connection);
                return _priceCalcer;
            }
        }

        protected override void CloseDbaseConnection()
        {
            _priceCalcer = null;
            base.CloseDbaseConnection();
        }
    }
}
