namespace SeaTraffic
{
    // Size of the hull in its own frame.
    internal struct ShipShape
    {
        public float Length, Beam; 
        public float BowZ, SternZ;       // bow and stern
        public float BottomY, TopY;      // keel and top
        /// <summary>
        /// 35% of the way up from keel to top; keel -10 and top 30 give 4.
        /// </summary>
        public float DeckY => BottomY + (TopY - BottomY) * 0.35f;
    }
}
