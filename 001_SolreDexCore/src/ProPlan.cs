namespace SolreDex.Core;

/// <summary>The ways to buy Pro.</summary>
public enum ProPlan
{
    Monthly,
    Yearly,
    Lifetime,
}
