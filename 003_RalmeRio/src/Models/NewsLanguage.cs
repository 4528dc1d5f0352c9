/*
 * News languages; explicit values keep English at 0 and Thai at 1.
 */
namespace RalmeRio.Models;

public enum NewsLanguage
{
    English = 0,
    Thai = 1
}
