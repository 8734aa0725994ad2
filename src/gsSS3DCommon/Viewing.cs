namespace gsSS3DCommon
{
    /// <summary>A viewer that debug views draw into.</summary>
    public class mbViewer
    {
    }

    /// <summary>An object that can draw itself into a debug viewer; returns the ids of what it drew.</summary>
    public interface IDbgViewable
    {
        int[] draw(mbViewer viewer);
    }

    /// <summary>A point shown in a view.</summary>
    public interface IPoint
    {
    }
}
