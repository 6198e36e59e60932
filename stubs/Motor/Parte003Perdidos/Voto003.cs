// Stand-in do voto da reunião do jogo (PlayerVoteArea.VotedFor): em quem o dono do cartão votou; os valores
// altos dizem que não votou, pulou ou está morto, como no jogo.
public partial class PlayerVoteArea
{
    public const byte DeadVote = 252, SkippedVote = 253, MissedVote = 254, HasNotVoted = 255;
    public byte VotedFor = HasNotVoted;
}
