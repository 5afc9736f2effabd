namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// Участник переписки или группа получателей (отрицательный идентификатор).
    /// </summary>
    public class MailParticipant
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsGroup { get; set; }
    }
}
