/*
 * News entry kinds; explicit values keep each number fixed if members are reordered.
 */
namespace RalmeRio.Models;

public enum NewsKind
{
    Link = 0,
    Article = 1,
    Welcome = 2
}
