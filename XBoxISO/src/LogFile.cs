/*
 * Disc formats and output methods; the Shrink packers keep Special and UnMoveable sectors in
 * place.
 */
namespace XBoxISO
{
    public enum Format {Xbox360,Xbox1,None};

    public enum OutputMethod {StraightCopy,Reencode,Crosslink,Special,UnMoveable};

}
