using System.Collections.Generic;
using ZalbeTra.Words;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    /// <summary>One drawn question (or passage/part with its children) of the mixer and the bank generator.</summary>
    public class QuestionRange
    {
        public int id;
        public List<QuestionRangeContent> subQuestions;
        public string type;
        public string level;
        public string topic;
        public string score;
        public bool keepPosition;
        public bool mixChildren;
        public List<Node> contents;
    }

    /// <summary>One question of a range: its stem nodes and its options.</summary>
    public class QuestionRangeContent
    {
        public string qtype;
        public string code;
        public List<AnswerContent> answers;
        public List<Node> contents;
    }

    /// <summary>One option of a question; a fixed option keeps its place when options are shuffled.</summary>
    public class AnswerContent
    {
        public List<Node> contents;
        public bool isFixed;
    }
}
