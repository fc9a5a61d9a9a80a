/*
 * Declares four named arena stages: waiting, fighting, round over and ended.
 */
namespace Squall.Online
{
    public enum ArenaStage { Waiting, Fighting, RoundOver, Ended }
}
