using System.Collections.Generic;

namespace MeldeNix.Core.Models;

/// <summary>
/// A question bank folder's content: its parts (question files), their group tree, the skill
/// levels, and the test structures with their sections (details linked by Ma).
/// </summary>
public class TestBank
{
    public List<TestPart> Parts { get; set; } = new();
    public List<TestGroup> Groups { get; set; } = new();
    public List<Skill> Skills { get; set; } = new();
    public List<TestStructure> Structures { get; set; } = new();
    public List<StructureDetail> Details { get; set; } = new();
}
