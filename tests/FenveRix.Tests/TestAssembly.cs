// Several tests point AppConfig's roaming folder at a temporary one, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
