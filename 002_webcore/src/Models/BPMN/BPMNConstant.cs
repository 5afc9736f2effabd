using System;

namespace web_core.Models.BPMN
{
    /// <summary>
    /// Table and column names for business-process routes and the wizard tables. Each value must
    /// match the stored name exactly.
    /// </summary>
    public class BPMNConstant
    {
        #region Константы общие
        /// <summary>
        /// This has the same value as BPMS_ROUTER_LINK, BPMS_SCHEDULES_LINK and other link columns.
        /// These constants are not interchangeable by name alone, but a change to one string does
        /// not change the others.
        /// </summary>
        public const string LINK = "link"; // наименование запрашиваемого объекта 
        #endregion

        #region Маршрут
        public const string BPMS_ROUTER = "bpms_router"; //  Наименование объекта
        public const string BPMS_ROUTER_GUID = "guid"; //  уникальный идентификатор маршрута
        public const string BPMS_ROUTER_LINK = "link";

        public const string BPMS_ROUTER_CODE = "router_code"; //  код маршрута
        public const string BPMS_ROUTER_NAME = "router_name"; //  наименование маршрута
        /// <summary>
        /// "orders" is reused as the sequence column in many tables below. Each table's constant is
        /// separate, so renaming it in one table means editing only that constant.
        /// </summary>
        public const string BPMS_ROUTER_ORDER = "orders"; //  последовательность
        public const string BPMS_ROUTER_NOTE = "desc_note"; //  описание
        public const string BPMS_ROUTER_ISTEMPLATE = "is_template"; //  является шаблоном
        /// <summary>
        /// Day, hour and minute are stored as three separate columns, not as one duration.
        /// </summary>
        public const string BPMS_ROUTER_DAY = "router_day"; //  ПТЗ Маршрута на дни
        public const string BPMS_ROUTER_HOUR = "router_hour"; //  ПТЗ маршрута на Часы
        public const string BPMS_ROUTER_MINUTE = "router_minute"; //  ПТЗ маршрута на минуты
        public const string BPMS_ROUTER_SCALE = "scale"; //  масштаб поля маршрутизации
        public const string BPMS_ROUTER_START_NEW_DOC = "start_new_doc"; //  каждый документ запускает новый экземпляр маршрута
        public const string BPMS_ROUTER_REPEAT = "router_repeat"; //  повтор маршрута с окончания или с начала

        #endregion Маршрут

        #region Объект

        public const string BPMS_OBJECT = "bpms_object";

        public const string BPMS_OBJECT_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_NAME = "obj_name"; //  наименование объекта
        public const string BPMS_OBJECT_NOTE =  "note"; //  описание
        public const string BPMS_OBJECT_TYPE = "type"; //  тип объекта
        public const string BPMS_OBJECT_TYPE_CODE = "obj_type_code"; //  код типа объекта

        public const string BPMS_OBJECT_DAY = "obj_day"; //  ПТЗ объекта на дни
        public const string BPMS_OBJECT_HOUR = "obj_hour"; //  ПТЗ объекта на часы
        public const string BPMS_OBJECT_MINUTE = "obj_minute"; //  ПТЗ объекта на минуты
        /// <summary>
        /// The mixed case here ("dXPos") differs from the wizard node columns ("dxpos"). These
        /// values are not interchangeable if the store compares names case-sensitively.
        /// </summary>
        public const string BPMS_OBJECT_XPOS = "dXPos"; //  x объекта
        public const string BPMS_OBJECT_YPOS = "dYPos"; //  y объекта
        public const string BPMS_OBJECT_WIDTH = "dWidth"; //  ширина объекта
        public const string BPMS_OBJECT_HEIGHT = "dHeight"; //  высота объекта

        /// <summary>
        /// The label columns share their names with the link and wizard tables, and are told apart
        /// only by table.
        /// </summary>
        public const string BPMS_OBJECT_LABEL = "lbl_title"; //  наименование надписи
        public const string BPMS_OBJECT_LABEL_X = "lbl_dxpos"; //  x надписи
        public const string BPMS_OBJECT_LABEL_Y = "lbl_dypos"; //  y надписи
        public const string BPMS_OBJECT_LABEL_WIDTH = "lbl_dwidth";//  длинна надписи
        public const string BPMS_OBJECT_LABEL_HEIGHT = "lbl_dheight";//  Высота надписи

        public const string BPMS_OBJECT_NOT_DEL = "not_del"; //  запрет на удаление Объекта из маршрута

        public const string BPMS_OBJECT_SUBROUTER = "subrouter"; //  код субмаршрута
        public const string BPMS_OBJECT_SUBROUTER_CODE = "subrouter_code"; //  код субмаршрута
        public const string BPMS_OBJECT_SUBROUTER_NAME = "subrouter_name"; //  наименование  субмаршрута

        public const string BPMS_OBJECT_PAIR_CODE =  "obj_code_pair"; //  объект пары
        public const string BPMS_OBJECT_PAIR_NAME = "obj_name_pair"; //  объект пары

        public const string BPMS_OBJECT_PROP_STAT = "prop_stat"; //  свойтсва состояний объекта

        public const string BPMS_OBJECT_OUTROUTER = "outrouter"; //  код внешнего (основного) маршрута 
        public const string BPMS_OBJECT_OUTROUTER_CODE = "outrouter_code"; //  код внешнего (основного) маршрута 
        public const string BPMS_OBJECT_OUTROUTER_NAME = "outrouter_name"; //  имя внешнего (основного) маршрута
        public const string BPMS_OBJECT_OUT_OBJECT = "out_object"; //  объект выхода
        public const string BPMS_OBJECT_OBJ_CODE_OUT = "obj_code_out"; //  объект код выхода
        public const string BPMS_OBJECT_OBJ_NAME_OUT =  "obj_name_out"; //  объект наименование объекта выхода

        public const string BPMS_OBJECT_DOC_READ_ONLY = "doc_read_only"; //  доступ к документу в ReadOnly

        public const string BPMS_OBJECT_ORDERS = "orders"; //  последовательность объектов маршрута
        public const string BPMS_OBJECT_SHOW_DRAFT = "show_draft"; //  показывать черновик
        public const string BPMS_OBJECT_NOT_SHOW_PTZ = "not_show_ptz"; //  не показывать ПТЗ
        public const string BPMS_OBJECT_ALLOW_DELETE = "allow_del"; //  разрешить удаление

        public const string BPMS_OBJECT_DEL_HISTORY = "del_history"; //  удалить историю маршрута

        public const string BPMS_OBJECT_MARK_STAT = "mark_stat"; //  отметка запуска
        public const string BPMS_OBJECT_DEADLINE = "deadline_type"; //  тип определения ПТЗ
        /// <summary>
        /// The leading letter of this value is Cyrillic, not Latin. Retyping it with a Latin c
        /// gives a different name.
        /// </summary>
        public const string BPMS_OBJECT_CDEADLINE = "сdeadline_type"; //  признак кумулятивного определения ПТЗ
        #endregion Объект

        #region Связь между Объектами
        public const string BPMS_OBJECT_LINK = "bpms_object_link";

        public const string BPMS_OBJECT_LINK_CODE = "objlink_code"; //  Код связи между объектами
        public const string BPMS_OBJECT_LINK_NAME = "objlink_name"; //  Наименование  связи между объектами
        public const string BPMS_OBJECT_LINK_NOTE = "note"; //  описание
        public const string BPMS_OBJECT_LINK_FROM = "objcode_from"; //  объект-источник
        public const string BPMS_OBJECT_LINK_TO = "objcode_to"; //  объект-назначения
        public const string BPMS_OBJECT_LINK_IN_POINT = "in_point"; //  точка входа
        public const string BPMS_OBJECT_LINK_OUT_POINT = "out_point"; //  точка выхода

        public const string BPMS_OBJECT_LINK_XPOS_FROM = "dXPos_from"; // x от
        public const string BPMS_OBJECT_LINK_YPOS_FROM = "dYPos_from"; // y от
        public const string BPMS_OBJECT_LINK_XPOS_TO = "dXPos_to"; // x до
        public const string BPMS_OBJECT_LINK_YPOS_TO = "dYPos_to"; // y до

        /// <summary>
        /// These are the same column names as the object label; only the table differs.
        /// </summary>
        public const string BPMS_OBJECT_LINK_LABEL = "lbl_title"; // наименование надписи
        public const string BPMS_OBJECT_LINK_LABEL_X = "lbl_dxpos"; // x надписи
        public const string BPMS_OBJECT_LINK_LABEL_Y = "lbl_dypos"; // y надписи
        public const string BPMS_OBJECT_LINK_LABEL_WIDTH = "lbl_dwidth"; //  длинна надписи
        public const string BPMS_OBJECT_LINK_LABEL_HEIGHT = "lbl_dheight"; //  высота надписи

        #endregion Связь между Объектами

        #region Детализация связи между Объектами
        public const string BPMS_OBJECT_LINK_DETAIL = "bpms_object_link_detail";

        /// <summary>
        /// This has the same value as BPMS_OBJECT_LINK_CODE. It ties detail rows to their link by
        /// code.
        /// </summary>
        public const string BPMS_OBJECT_LINK_DETAIL_CODE = "objlink_code"; //  Код связи между объектами
        public const string BPMS_OBJECT_LINK_DETAIL_XPOS = "dXPos"; //  x 
        public const string BPMS_OBJECT_LINK_DETAIL_YPOS = "dYPos"; //  y 
        public const string BPMS_OBJECT_LINK_DETAIL_ORDERS = "orders"; //  последовательность
        public const string BPMS_OBJECT_LINK_DETAIL_FIX_DRAW = "fix_draw";
        #endregion Детализация связи между Объектами

        #region Исполнитель

        /// <summary>
        /// The table name carries a "t_" prefix, unlike the neighbouring bpms_object tables.
        /// </summary>
        public const string BPMS_OBJECT_EXECUTER = "bpms_t_object_executer";

        public const string BPMS_OBJECT_EXECUTER_OBJ_CODE = "obj_code"; //  Код объекта
        public const string BPMS_OBJECT_EXECUTER_DIVISION = "division"; //  подразелние
        public const string BPMS_OBJECT_EXECUTER_DIVISION_CODE = "division_code"; //  код подразделения
        public const string BPMS_OBJECT_EXECUTER_DIVISION_NAME = "division_name"; //  наименование подразделения
        public const string BPMS_OBJECT_EXECUTER_EXECUTER = "executer"; //  исполнитель
        public const string BPMS_OBJECT_EXECUTER_EXECUTER_NAME = "executer_name"; //  наименование исполнителя
        public const string BPMS_OBJECT_EXECUTER_STATE_TYPE = "state_type"; //  тип воздействующего сотрудника
        public const string BPMS_OBJECT_EXECUTER_STATE_LOAD = "state_load"; //  корректировка нагрузки и показателей исполнения для сотрудника подразделения
        public const string BPMS_OBJECT_EXECUTER_EXEC_RULE = "exec_rule"; //  решение
        public const string BPMS_OBJECT_EXECUTER_RULE_CODE = "rule_code"; //  код решения
        public const string BPMS_OBJECT_EXECUTER_RULE_NAME = "rule_name"; //  наименование решения
        public const string BPMS_OBJECT_EXECUTER_RULE_VAR = "rule_var"; //  переменная решения
        public const string BPMS_OBJECT_EXECUTER_EXEC_ACTION = "exec_action"; //  действия связки
        public const string BPMS_OBJECT_EXECUTER_ACTION_VAR = "action_var"; //  переменная действия
        public const string BPMS_OBJECT_EXECUTER_ACTION_CODE = "action_code"; //  код действия
        public const string BPMS_OBJECT_EXECUTER_ACTION_NAME = "action_name"; //  имя действия
        public const string BPMS_OBJECT_EXECUTER_PROP_STAT = "prop_stat"; // свойства состояний действия
        public const string BPMS_OBJECT_EXECUTER_ORDERS = "orders"; //  последовательность

        #endregion Исполнитель

        #region Условия перехода

        public const string BPMS_OBJECT_LINK_COND =  "bpms_object_link_cond";

        public const string BPMS_OBJECT_LINK_COND_OBJ_FROM = "objcode_from"; //  объект-источник
        public const string BPMS_OBJECT_LINK_COND_OBJ_TO = "objcode_to"; //  объект-назначения
        public const string BPMS_OBJECT_LINK_COND_STATUS_CODE = "status_code"; //  Код статуса
        public const string BPMS_OBJECT_LINK_COND_STATUS_NAME = "status_name"; //  Наименование статуса
        public const string BPMS_OBJECT_LINK_COND_STEP_STATUS = "step_status";

        public const string BPMS_OBJECT_LINK_COND_RULE_CODE = "rule_code"; //  код решения
        public const string BPMS_OBJECT_LINK_COND_RULE_NAME = "rule_name"; //  наименование решения
        public const string BPMS_OBJECT_LINK_COND_RULE_VAR = "rule_var"; //  переменная решения
        public const string BPMS_OBJECT_LINK_COND_STEP_RULE = "step_rule";

        #endregion Условия перехода

        #region Статус выхода со связи
        public const string BPMS_OBJECT_STATUS_OUT = "bpms_object_status_out";

        public const string BPMS_OBJECT_STATUS_OUT_CHECKED = "checked";
        public const string BPMS_OBJECT_STATUS_OUT_OBJ_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_STATUS_OUT_STATUS_CODE = "status_code"; //  код статуса
        public const string BPMS_OBJECT_STATUS_OUT_STATUS_NAME = "status_name"; //  наименование статуса
        public const string BPMS_OBJECT_STATUS_OUT_STEP_STATUS = "step_status";
        public const string BPMS_OBJECT_STATUS_OUT_IS_SUCCESS = "is_success";
        public const string BPMS_OBJECT_STATUS_OUT_IS_SEL_EXEC = "is_sel_exec";
        public const string BPMS_OBJECT_STATUS_OUT_IS_SEL_DEADLINE = "is_sel_deadline";
        public const string BPMS_OBJECT_STATUS_OUT_IS_ADD_CONFIRM =  "is_add_confirm";

        public const string BPMS_OBJECT_STATUS_OUT_STEP_RULE = "step_rule";
        public const string BPMS_OBJECT_STATUS_OUT_RULE_CODE = "rule_code"; //  код решения
        public const string BPMS_OBJECT_STATUS_OUT_RULE_NAME = "rule_name"; //  наименование решения
        public const string BPMS_OBJECT_STATUS_OUT_RULE_VAR = "rule_var"; //  переменная решения

        public const string BPMS_OBJECT_STATUS_OUT_DIVISION = "division";
        public const string BPMS_OBJECT_STATUS_OUT_DIVISION_CODE = "division_code"; //  код подразделения
        public const string BPMS_OBJECT_STATUS_OUT_DIVISION_NAME = "division_name"; //  наименование подразделения

        public const string BPMS_OBJECT_STATUS_OUT_ORDERS = "orders"; //  последовательность

        #endregion Статус выхода со связи

        #region Действие выхода (Вывод на связи)
        public const string BPMS_OBJECT_ACTION_OUT = "bpms_object_action_out"; 

        public const string BPMS_OBJECT_ACTION_OUT_TYPE = "type"; //  тип объекта
        public const string BPMS_OBJECT_ACTION_OUT_ORDERS = "orders"; //  последовательность
        public const string BPMS_OBJECT_ACTION_OUT_OBJ_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_ACTION_OUT_STATUS_CODE = "status_code"; //  код статуса
        public const string BPMS_OBJECT_ACTION_OUT_STATUS_NAME = "status_name"; //  наименование статуса
        public const string BPMS_OBJECT_ACTION_OUT_ACTION_CODE = "action_code"; //  код действия
        public const string BPMS_OBJECT_ACTION_OUT_ACTION_NAME =  "action_name"; //  наименование действия
        /// <summary>
        /// The state is stored as a binary field, according to the field's own note.
        /// </summary>
        public const string BPMS_OBJECT_ACTION_OUT_ACTION_STAT = "action_stat"; //  порядок действия, свойства состояний действия (BIN fld)
        public const string BPMS_OBJECT_ACTION_OUT_ACTION_VAR = "action_var"; //  переменная для хранения состояния

        public const string BPMS_OBJECT_ACTION_OUT_STEP_STATUS = "step_status";
        public const string BPMS_OBJECT_ACTION_OUT_STEP_ACTION = "step_action";
        #endregion Действие выхода (Вывод на связи)

        #region Решения действия
        public const string BPMS_OBJECT_ACTION_RULE_OUT = "bpms_object_action_rule_out"; 

        public const string BPMS_OBJECT_ACTION_RULE_OUT_OBJ_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_ACTION_RULE_OUT_STEP_STATUS = "step_status";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_STATUS_CODE = "status_code";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_STEP_ACTION = "step_action";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_ACTION_CODE = "action_code";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_ACTION_RULE = "action_rule";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_RULE_CODE = "rule_code";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_RULE_NAME = "rule_name";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_RULE_VAR = "rule_var";
        public const string BPMS_OBJECT_ACTION_RULE_OUT_ORDERS =  "orders";
        #endregion Решения действия

        #region Расписание объекта 
        public const string BPMS_OBJECT_TIMER = "bpms_object_timer"; 

        public const string BPMS_OBJECT_TIMER_OBJ_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_TIMER_OBJ_LINK = "obj_link"; //  код связи
        public const string BPMS_OBJECT_TIMER_START_TYPE = "start_type"; //  тип запуска
        public const string BPMS_OBJECT_TIMER_START_DATE = "start_date"; //  дата запуска
        public const string BPMS_OBJECT_TIMER_START_SPAN_DAY = "start_span_day"; //  запуск через дней
        public const string BPMS_OBJECT_TIMER_START_SPAN_HOUR = "start_span_hour"; //  запуск через часов
        public const string BPMS_OBJECT_TIMER_START_SPAN_MINUTE = "start_span_minute"; //  запуск через минут
        public const string BPMS_OBJECT_TIMER_TIMER_SPAN_DAY = "timer_span_day"; //  период повтора в днях
        public const string BPMS_OBJECT_TIMER_TIMER_SPAN_HOUR = "timer_span_hour"; //  период повтора в часах
        public const string BPMS_OBJECT_TIMER_TIMER_SPAN_MINUTE = "timer_span_minute"; //  период повтора в минутах
        public const string BPMS_OBJECT_TIMER_END_SPAN_DAY = "end_span_day"; //  завершение через дней
        public const string BPMS_OBJECT_TIMER_END_SPAN_HOUR = "end_span_hour"; //  завершение через часов
        public const string BPMS_OBJECT_TIMER_END_SPAN_MINUTE = "end_span_minute"; //  завершение через минут
        public const string BPMS_OBJECT_TIMER_TIMER_ACTION = "timer_action"; //  действие по таймеру
        public const string BPMS_OBJECT_TIMER_ACTION_CODE = "action_code"; //  код действия по таймеру
        public const string BPMS_OBJECT_TIMER_ACTION_NAME = "action_name"; //  имя действия по таймеру 
        #endregion Расписание объекта

        #region Действие на расписание 
        /// <summary>
        /// These names repeat the timer's obj_code, obj_link and action columns, under a separate
        /// table.
        /// </summary>
        public const string BPMS_OBJECT_TIMER_ACTION = "bpms_object_timer_action"; 

        public const string BPMS_OBJECT_TIMER_ACTION_OBJ_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_TIMER_ACTION_OBJ_LINK = "obj_link"; //  код связи
        public const string BPMS_OBJECT_TIMER_ACTION_TYPE_EVENT = "type_event"; //  тип события таймера
        public const string BPMS_OBJECT_TIMER_ACTION_TIMER_ACTION = "timer_action"; //  действие таймера
        public const string BPMS_OBJECT_TIMER_ACTION_ACTION_CODE = "action_code"; //  код действия таймера
        public const string BPMS_OBJECT_TIMER_ACTION_ACTION_NAME = "action_name"; //  наименование действия таймера
        #endregion Действие на расписание 

        #region Свойства отправки по условию
        public const string BPMS_OBJECT_STATUS_OUT_CONF = "bpms_object_status_out_conf";

        public const string BPMS_OBJECT_STATUS_OUT_CONF_OBJ_CODE = "obj_code"; //  код объекта
        public const string BPMS_OBJECT_STATUS_OUT_CONF_STEP_STATUS_OUT = "step_status_out"; //  шаг состояния выхода
        public const string BPMS_OBJECT_STATUS_OUT_CONF_STATUS_CODE_OUT = "status_code_out"; //  код статуса
        public const string BPMS_OBJECT_STATUS_OUT_CONF_STATUS_NAME_OUT = "status_name_out"; //  наименование статуса
        public const string BPMS_OBJECT_STATUS_OUT_CONF_STEP_STATUS = "step_status";
        public const string BPMS_OBJECT_STATUS_OUT_CONF_STATUS_CODE = "status_code"; //  код статуса
        public const string BPMS_OBJECT_STATUS_OUT_CONF_STATUS_NAME = "status_name"; //  наименование статуса
        #endregion Свойства отправки по условию

        #region Расписание шаблонов
        public const String BPMS_SCHEDULES = "bpms_schedules";

        public const String BPMS_SCHEDULES_LINK = "link";
        /// <summary>
        /// This column holds the GUID of either an object or a route. type_schedule says which.
        /// </summary>
        public const String BPMS_SCHEDULES_BPMS_OBJECT = "bpms_object"; //  GUID объекта/маршурта
        public const String BPMS_SCHEDULES_TYPE_SCHEDULE = "type_schedule"; //  Тип расписания (объект/маршрут) актуально только для поля ввода ДЗ
        public const String BPMS_SCHEDULES_OBJ_CODE = "obj_code"; //  код объекта 
        public const String BPMS_SCHEDULES_FREQ_TYPE = "freq_type"; //  значени аргумента                                      
        public const String BPMS_SCHEDULES_FREQ_INTERVAL = "freq_interval";
        public const String BPMS_SCHEDULES_FREQ_SUBDAY_TYPE = "freq_subday_type"; //  могут быть следующие значения из перечисления ScheduleTypesType                     
        public const String BPMS_SCHEDULES_FREQ_SUBDAY_INTERVAL = "freq_subday_interval";
        public const String BPMS_SCHEDULES_FREQ_RELATIVE_INTERVAL = "freq_relative_interval";
        public const String BPMS_SCHEDULES_FREQ_RECURRENCE_FACTOR = "freq_recurrence_factor"; //  повторять условие с периодом
        public const String BPMS_SCHEDULES_ACTIVE_START_DATE = "active_start_date"; //  время первого выполнения 
        public const String BPMS_SCHEDULES_ACTIVE_START_TIME = "active_start_time"; //  время первого выполнения 
        public const String BPMS_SCHEDULES_ACTIVE_END_DATE = "active_end_date"; //  запускать календарь до даты
        public const String BPMS_SCHEDULES_ACTIVE_END_TIME = "active_end_time"; //  запускать календарь до времени
        public const String BPMS_SCHEDULES_SCHED_NAME = "sched_name"; //  наименовение расписания
        public const String BPMS_SCHEDULES_DELAY_TIME = "delay_time"; //  время запаздывания запуска
        /// <summary>
        /// The three delay parts apply only together with a delayed schedule, according to the note
        /// on each.
        /// </summary>
        public const String BPMS_SCHEDULES_DELAY_DAY = "delay_day"; //  время запаздывания запуска (дни), учитывается, если выбрана запаздывающие расписание
        public const String BPMS_SCHEDULES_DELAY_HOUR = "delay_hour"; //  время запаздывания запуска (часы), учитывается, если выбрана запаздывающие расписание
        public const String BPMS_SCHEDULES_DELAY_MINUTE = "delay_minute"; //  время запаздывания запуска (минуты), учитывается, если выбрана запаздывающие расписание
        #endregion Расписание шаблонов

        #region Действия объекта
        public const String BPMS_T_OBJECT_EVENTS = "bpms_t_object_events";

        public const String BPMS_T_OBJECT_EVENTS_LINK = "link";
        public const String BPMS_T_OBJECT_EVENTS_OBJ_CODE = "obj_code";
        public const String BPMS_T_OBJECT_EVENTS_ROUTER_EVENT = "router_event";
        public const String BPMS_T_OBJECT_EVENTS_ROUTER_EVENT_CODE = "router_event_code";
        public const String BPMS_T_OBJECT_EVENTS_ROUTER_EVENT_NAME = "router_event_name";
        public const String BPMS_T_OBJECT_EVENTS_STEP_ACTION = "step_action";
        public const String BPMS_T_OBJECT_EVENTS_ACTION_CODE = "action_code";
        public const String BPMS_T_OBJECT_EVENTS_ACTION_NAME = "action_name";
        public const String BPMS_T_OBJECT_EVENTS_ORDERS = "orders";
        public const String BPMS_T_OBJECT_EVENTS_TYPE = "type";
        public const String BPMS_T_OBJECT_EVENTS_GUID = "guid";
        #endregion Действия объекта

        #region Новые константы Визарда
        #region Маршрут
        public const String BPMS_WDT_ROUTER = "bpms_wdt_router";
        public const String BPMS_WDT_ROUTER_LINK = "link";
        /// <summary>
        /// "router" is the system-assigned code, while "code" below is the one given when the
        /// template was created. The two must not be swapped.
        /// </summary>
        public const String BPMS_WDT_ROUTER_ROUTER = "router"; // код маршрута присвоенный системой
        public const String BPMS_WDT_ROUTER_CODE = "code"; // код маршрута указанный при создании шаблона 
        public const String BPMS_WDT_ROUTER_NAME = "name"; // наименование маршрута
        public const String BPMS_WDT_ROUTER_SNAME = "sname"; // короткое наименование маршрута
        public const String BPMS_WDT_ROUTER_NOTE = "desc_note"; // описание маршрута
        public const String BPMS_WDT_ROUTER_SCALE = "scale";
        public const String BPMS_WDT_ROUTER_GUID = "guid";
        #endregion Маршрут

        #region Узел
        public const String BPMS_WDT_OBJECT = "bpms_wdt_object";
        /// <summary>
        /// "wdt" is the system-assigned object code. It appears again in the link and complex
        /// tables.
        /// </summary>
        public const String BPMS_WDT_OBJECT_WDT = "wdt"; // код объекта присвоенный системой
        public const String BPMS_WDT_OBJECT_OBJECT = "bpms_object"; //GUID объекта 
        public const String BPMS_WDT_OBJECT_OBJ_CODE = "obj_code"; // код объекта указанный при создании шаблона 
        public const String BPMS_WDT_OBJECT_OBJ_NAME = "obj_name"; // имя объекта
        public const String BPMS_WDT_OBJECT_ROUTER = "router"; // код маршрута присвоенный системой
        public const String BPMS_WDT_OBJECT_TYPE_CODE = "obj_type_code"; // код типа объекта
        public const String BPMS_WDT_OBJECT_NOTE = "note"; // описание объекта
        /// <summary>
        /// Wizard node coordinates are lower case, unlike "dXPos" in bpms_object and in the wizard
        /// link detail.
        /// </summary>
        public const String BPMS_WDT_OBJECT_XPOS = "dxpos"; // x объекта
        public const String BPMS_WDT_OBJECT_YPOS = "dypos"; // y объекта
        public const String BPMS_WDT_OBJECT_WIDTH = "dwidth"; // длинна объекта
        public const String BPMS_WDT_OBJECT_HEIGHT = "dheight"; // высота объекта
        public const String BPMS_WDT_OBJECT_LABEL = "lbl_title"; // наименование надписи
        public const String BPMS_WDT_OBJECT_LABEL_XPOS = "lbl_dxpos"; // x надписи
        public const String BPMS_WDT_OBJECT_LABEL_YPOS = "lbl_dypos"; // y надписи
        public const String BPMS_WDT_OBJECT_LABEL_WIDTH = "lbl_dwidth"; //  длинна надписи
        public const String BPMS_WDT_OBJECT_LABEL_HEIGHT = "lbl_dheight"; //  высота надписи

        public const String BPMS_WDT_OBJECT_ORDERS = "orders"; //  последовательность объектов маршрута
        #endregion Узел

        #region Связь
        public const String BPMS_WDT_OBJECT_LINK = "bpms_wdt_object_link";
        public const String BPMS_WDT_OBJECT_LINK_WDT = "wdt"; // код объекта присвоенный системой
        public const String BPMS_WDT_OBJECT_LINK_ROUTER = "router"; // код маршрута присвоенный системой
        public const String BPMS_WDT_OBJECT_LINK_OBJLINK_CODE = "objlink_code"; // код связи объекта указанный при создании шаблона 
        public const String BPMS_WDT_OBJECT_LINK_OBJLINK_NAME = "objlink_name"; // имя связи объектов
        public const String BPMS_WDT_OBJECT_LINK_NOTE = "note"; // описание связи объектов
        public const String BPMS_WDT_OBJECT_LINK_FROM = "objcode_from"; //код объекта источника
        public const String BPMS_WDT_OBJECT_LINK_TO = "objcode_to"; //код объекта назначения
        public const String BPMS_WDT_OBJECT_LINK_XPOS_FROM = "dXPos_from"; // x от
        public const String BPMS_WDT_OBJECT_LINK_YPOS_FROM = "dYPos_from"; // y от
        public const String BPMS_WDT_OBJECT_LINK_XPOS_TO = "dXPos_to"; // x до
        public const String BPMS_WDT_OBJECT_LINK_YPOS_TO = "dYPos_to"; // y до
        public const String BPMS_WDT_OBJECT_LINK_IN_POINT = "in_point"; //вход
        public const String BPMS_WDT_OBJECT_LINK_OUT_POINT = "out_point"; //выход
        public const String BPMS_WDT_OBJECT_LINK_LABEL = "lbl_title"; // наименование надписи
        public const String BPMS_WDT_OBJECT_LINK_LABEL_X = "lbl_dxpos"; // x надписи
        public const String BPMS_WDT_OBJECT_LINK_LABEL_Y = "lbl_dypos"; // y надписи
        public const String BPMS_WDT_OBJECT_LINK_LABEL_WIDTH = "lbl_dwidth"; //  длинна надписи
        public const String BPMS_WDT_OBJECT_LINK_LABEL_HEIGHT = "lbl_dheight"; //  высота надписи
        #endregion Связь

        #region Детализация связи
        public const String BPMS_WDT_OBJECT_LINK_DETAIL = "bpms_wdt_object_link_detail";
        public const String BPMS_WDT_OBJECT_LINK_DETAIL_CODE = "objlink_code"; //код связи присвоенный системой
        public const String BPMS_WDT_OBJECT_LINK_DETAIL_XPOS = "dXPos"; //расположение связи по Х
        public const String BPMS_WDT_OBJECT_LINK_DETAIL_YPOS = "dYPos"; //расположение связи по Y
        public const String BPMS_WDT_OBJECT_LINK_DETAIL_ORDERS = "orders"; //последовательность
        public const String BPMS_WDT_OBJECT_LINK_DETAIL_FIX_DRAW = "fix_draw"; //признак фиксированного отображения на плане
        #endregion Детализация связи

        #region Комплекс
        /// <summary>
        /// This table holds the database server and database name for each complex, next to the
        /// complex's GUID.
        /// </summary>
        public const String BPMS_COMPLEX = "bpms_t_wdt_complex";
        public const String BPMS_COMPLEX_OBJECT = "bpms_object"; //GUID объекта
        public const String BPMS_COMPLEX_WDT = "wdt"; //код объекта присвоенный системой
        public const String BPMS_COMPLEX_COMPLEX = "complex"; //код комплекса присвоенный системой
        public const String BPMS_COMPLEX_GUID = "complex_guid"; //GUID комплекса из конфигурационного файла
        public const String BPMS_COMPLEX_NAME = "complex_name"; //наименование комплекса
        public const String BPMS_COMPLEX_DBSERVER = "complex_dbserver"; //сервер базы данных, где содержится комплекс
        public const String BPMS_COMPLEX_DBNAME = "complex_dbname"; //имя базы данных, где содержится комплекс
        #endregion Комплекс
        #endregion Новые константы Визарда

        /// <summary>
        /// This and ROUTER_MODEL_OBJ_CODE are upper-case object codes, not table or column names.
        /// </summary>
        public const String BPMN_WIDGET_OBJECT_CODE = "DOCUMENTS_WIDGET_ROUTER";

        public const String ROUTER_MODEL_OBJ_CODE = "DOCUMENT_ROUTER_MODEL";
    }
}
