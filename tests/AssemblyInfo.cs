// The game keeps its state in statics (GameFrame, Game.GameMan, Game.MenuMan), so tests run one
// at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
