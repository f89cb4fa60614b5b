-- DalviNex database schema for PostgreSQL.
CREATE TABLE Monitor (
    MonitorId serial PRIMARY KEY,
    Url text NOT NULL,
    Authorised boolean NOT NULL DEFAULT false,
    FailCount integer NOT NULL DEFAULT 0,
    FailMessage text,
    ChangeMessage text,
    CheckChange boolean DEFAULT false,
    CurrentResponse text,
    ModifiedOn timestamp without time zone
);

CREATE TABLE MonitorLog (
    MonitorLogId serial PRIMARY KEY,
    MonitorId integer NOT NULL REFERENCES Monitor,
    CreatedOn timestamp without time zone NOT NULL,
    Event integer NOT NULL,
    EventText text,
    ResponseTime integer
);

CREATE TABLE Subscriber (
    SubscriberId serial PRIMARY KEY,
    MonitorId integer NOT NULL REFERENCES Monitor,
    EmailAddress text NOT NULL
);
