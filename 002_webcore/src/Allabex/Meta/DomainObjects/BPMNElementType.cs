namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Тип объекта маршрута (столбец type таблицы bpms_object; имя — obj_type_code).
    /// </summary>
    public enum BPMNElementType
    {
        StartEvent = 1,
        EndEvent = 2,
        Task = 3,
        Gateway = 4,
        SubProcess = 5,
        IntermediateEvent = 6
    }
}
