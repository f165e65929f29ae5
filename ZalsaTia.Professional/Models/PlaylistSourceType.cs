/*
 * Origin of a playlist entry; PlayableMedia handles YouTube separately and treats the other types
 * as file paths.
 */
namespace ZalsaTia.Professional.Models;

public enum PlaylistSourceType
{
    LocalFile,
    YouTube,
    Request
}
