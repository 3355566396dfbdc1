/*
 * A rating of one seeded random board, with its size and the start and goal hex orders, stored as
 * UTF-8 JSON through SerializationUtil.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RandRating
{
    public struct hexOrder
    {
        public int x;
        public int y;
        public bool grouped;
        public int frameCount;
    }

    public int seedNum;
    public int boardWidth;
    public int boardHeight;
    public int rating;
    public List<hexOrder> startOrder = new List<hexOrder>();
    public List<hexOrder> goalOrder = new List<hexOrder>();

    public byte[] serializeToByteArray()
    {
        return SerializationUtil.toByteArray(this);
    }

    public static RandRating loadFromByteArray(byte[] data)
    {
        return SerializationUtil.createFromByteArray<RandRating>(data);
    }
}
