/*
 * Grid coordinate and direction helpers. AttackDirection encodes directions as bit flags combined
 * with bitwise OR, while Position is a value-type (col, row) pair with vector arithmetic,
 * component-wise equality, preset unit offsets and a Manhattan distance; row grows upward, as Up
 * is (0, 1).
 */
using UnityEngine;

/// <summary>
/// Test flags with &amp;, e.g. (UpLeft &amp; Left) != 0; Near lists Up, Right, Down, Left in the
/// same order as Position.Near, so one index picks both the flag and the offset.
/// </summary>
public class AttackDirection
{
    public const int Unknown = 0;
    public const int Up = 1 << 0;
    public const int Right = 1 << 1;
    public const int Down = 1 << 2;
    public const int Left = 1 << 3;

    public const int UpLeft = Up | Left;
    public const int UpRight = Up | Right;
    public const int DownLeft = Down | Left;
    public const int DownRight = Down | Right;

    public const int Horizontal = Left | Right;
    public const int Vertical = Up | Down;
    public const int All = Up | Right | Down | Left;

    public static int[] Near = new[] { Up, Right, Down, Left };
}

public struct Position
{
    public int col;
    public int row;

    public Position(int col, int row)
    {
        this.col = col;
        this.row = row;
    }

    public static Position operator +(Position p1, Position p2)
    {
        return new Position
        {
            col = p1.col + p2.col,
            row = p1.row + p2.row
        };
    }

    public static Position operator -(Position p1, Position p2)
    {
        return new Position
        {
            col = p1.col - p2.col,
            row = p1.row - p2.row
        };
    }

    /// <summary>
    /// Scales an offset, e.g. Right * 3 is (3, 0).
    /// </summary>
    public static Position operator *(Position p1, int p2)
    {
        return new Position
        {
            col = p1.col * p2,
            row = p1.row * p2
        };
    }

    public static bool operator !=(Position p1, Position p2)
    {
        return p1.col != p2.col || p1.row != p2.row;
    }

    public static bool operator ==(Position p1, Position p2)
    {
        return p1.col == p2.col && p1.row == p2.row;
    }

    /// <summary>
    /// Any non-null object is unboxed as Position, so passing another type throws
    /// InvalidCastException.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        return Equals((Position)obj);
    }

    public bool Equals(Position p)
    {
        return this == p;
    }

    /// <summary>
    /// Equal positions always share a hash, but mirrored ones collide: (1, 2) and (2, 1) both hash
    /// to 3.
    /// </summary>
    public override int GetHashCode()
    {
        return col ^ row;
    }

    /// <summary>
    /// With no arguments sets (-1, -1), which lies outside the Page arrays.
    /// </summary>
    public void Reset(int col = -1, int row = -1)
    {
        this.col = col;
        this.row = row;
    }

    /// <summary>
    /// (1, 1) matches Page.START_COL and Page.START_ROW.
    /// </summary>
    public static Position Create()
    {
        return new Position(1, 1);
    }

    public static Position Zero = new Position(0, 0);
    public static Position Up = new Position(0, 1);
    public static Position Down = new Position(0, -1);
    public static Position Left = new Position(-1, 0);
    public static Position Right = new Position(1, 0);
    public static Position UpLeft = new Position(-1, 1);
    public static Position UpRight = new Position(1, 1);
    public static Position DownLeft = new Position(-1, -1);
    public static Position DownRight = new Position(1, -1);

    public static Position[] UpRightList = new[] { Up, Right };

    /// <summary>
    /// Near holds the four orthogonal unit steps, Edge the four diagonals, and Around both sets
    /// with the orthogonals first.
    /// </summary>
    public static Position[] Near = new[] { Up, Right, Down, Left };
    public static Position[] Around = new[] { Up, Right, Down, Left, UpLeft, UpRight, DownLeft, DownRight };
    public static Position[] Edge = new[] { UpLeft, UpRight, DownLeft, DownRight };

    /// <summary>
    /// Manhattan distance: from (1, 1) to (4, 3) is 3 + 2 = 5.
    /// </summary>
    public static int Distance(Position p1, Position p2)
    {
        return Mathf.Abs(p1.col - p2.col) + Mathf.Abs(p1.row - p2.row);
    }

    public override string ToString()
    {
        return "col: " + col + " row: " + row;
    }
}
