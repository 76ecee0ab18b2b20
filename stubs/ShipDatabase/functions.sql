-- Stand-in for the ship database's own functions and the QUOTA package, computed from the tables of
-- schema.sql; plus what Oracle has built in and orafce lacks (date ± days, SYS_EXTRACT_UTC).
SET search_path = g4vessel, public, oracle, pg_catalog;

-- Oracle date arithmetic: a date plus or minus a number of days 
CREATE FUNCTION add_days(d timestamp, days numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$ SELECT d + days * interval '1 day' $$;
CREATE FUNCTION subtract_days(d timestamp, days numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$ SELECT d - days * interval '1 day' $$;
CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = add_days);
CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = subtract_days);
CREATE FUNCTION add_days(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT add_days($1, $2::numeric)';
CREATE FUNCTION subtract_days(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT subtract_days($1, $2::numeric)';
CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = add_days);
CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = subtract_days);

-- SYS_EXTRACT_UTC(SYSTIMESTAMP): the UTC time of a zoned timestamp.
CREATE FUNCTION sys_extract_utc(t timestamptz) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$ SELECT t AT TIME ZONE 'UTC' $$;

-- The current UTC date and time, to the second.
CREATE FUNCTION get_utc_date() RETURNS timestamp
    LANGUAGE sql STABLE AS $$ SELECT date_trunc('second', now() AT TIME ZONE 'UTC') $$;

-- Start of the quota period holding d: 1 month, 2 week (from Monday), 3 day; any other type gives
-- the day. Callers add one month, seven days or one day for the end.
CREATE FUNCTION get_start_of_period(d timestamp, period_type numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE period_type WHEN 1 THEN date_trunc('month', d)
                            WHEN 2 THEN date_trunc('week', d)
                            ELSE date_trunc('day', d) END $$;

-- The quota price item (DV_QUOTAPRICEITEM) that applies to a user on a gateway at a date, of one
-- quota type (1 megabytes, 2 minutes): the gateway's item for one of the user's active groups, or the
-- gateway's item for every group (USG_USERGROUPID NULL); the lowest id wins; 0 when none applies.
CREATE FUNCTION get_price_item(carrier_id numeric, user_id numeric, at_date timestamp, quota_type numeric) RETURNS bigint
    LANGUAGE sql STABLE AS $$
    SELECT COALESCE(MIN(qpi.QPI_QUOTAPRICEITEMID), 0)
    FROM DV_QUOTAPRICEITEM qpi
    WHERE qpi.CVC_CARRIERVESSELID = carrier_id
      AND COALESCE(qpi.QPI_QUOTATYPE, 1) = quota_type
      AND COALESCE(qpi.QPI_ROWSTATUS, 0) = 0
      AND (qpi.QPI_VALIDFROM IS NULL OR qpi.QPI_VALIDFROM <= at_date)
      AND (qpi.USG_USERGROUPID IS NULL OR qpi.USG_USERGROUPID IN (
            SELECT ugm.USG_USERGROUPID FROM DV_USERGROUPMEMBER ugm
            JOIN DV_USERGROUP ug ON ug.USG_USERGROUPID = ugm.USG_USERGROUPID AND COALESCE(ug.USG_ROWSTATUS, 0) = 0
            WHERE ugm.USR_USERID = user_id)) $$;

-- The free allowance of a price item for its period. QPI_FREEALLOWANCE is kept per period already,
-- so the allowance is the stored value; an unknown period gives none.
CREATE FUNCTION getperiodallowance(allowance numeric, period_id numeric) RETURNS numeric
    LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM DV_QUOTAPERIOD WHERE QPE_QUOTAPERIODID = period_id) THEN allowance ELSE 0 END $$;

-- Megabytes a user moved through a gateway in [from_date, to_date): Internet traffic, daily traffic
-- sums and Web4Sea traffic not served from the cache; a NULL gateway counts every gateway.
CREATE FUNCTION ip_usage_total(user_id numeric, carrier_id numeric, from_date timestamp, to_date timestamp) RETURNS numeric
    LANGUAGE sql STABLE AS $$
    SELECT ROUND(COALESCE(SUM(bytes), 0) / 1048576.0)
    FROM (
        SELECT COALESCE(TRA_BYTESFROMVESSEL, 0) + COALESCE(TRA_BYTESTOVESSEL, 0) bytes FROM DV_TRAFFIC
        WHERE USR_USERID = user_id AND (carrier_id IS NULL OR CVC_CARRIERVESSELID = carrier_id)
          AND TRA_FROM >= from_date AND TRA_FROM < to_date
        UNION ALL
        SELECT COALESCE(TRS_BYTESFROMVESSEL, 0) + COALESCE(TRS_BYTESTOVESSEL, 0) FROM DV_TRAFFICSUM
        WHERE USR_USERID = user_id AND (carrier_id IS NULL OR CVC_CARRIERVESSELID = carrier_id)
          AND TRS_DATE >= from_date AND TRS_DATE < to_date
        UNION ALL
        SELECT COALESCE(WST_SIZE, 0) FROM DV_WEB4SEATRAFFIC
        WHERE USR_USERID = user_id AND (carrier_id IS NULL OR CVC_CARRIERVESSELID = carrier_id)
          AND WST_TIME >= from_date AND WST_TIME < to_date AND COALESCE(WST_SERVEDFROMCACHE, 0) = 0
    ) usage $$;

-- 1 when a megabyte (type 1) or time (type 2) quota price item applies to the user today on any
-- active gateway, else 0.
CREATE FUNCTION is_quota_enabledforuser(user_id numeric, quota_type numeric) RETURNS integer
    LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM DV_CARRIERVESSELCONF cvc
        WHERE COALESCE(cvc.CVC_ROWSTATUS, 0) < 2
          AND get_price_item(cvc.CVC_CARRIERVESSELID, user_id, get_utc_date(), quota_type) <> 0)
    THEN 1 ELSE 0 END $$;
CREATE FUNCTION is_mbquota_enabledforuser(user_id numeric) RETURNS integer
    LANGUAGE sql STABLE AS $$ SELECT is_quota_enabledforuser(user_id, 1) $$;
CREATE FUNCTION is_timequota_enabledforuser(user_id numeric) RETURNS integer
    LANGUAGE sql STABLE AS $$ SELECT is_quota_enabledforuser(user_id, 2) $$;

-- 1 when today (UTC) lies in one of the user's hire periods, else 0.
CREATE FUNCTION is_user_onhire(user_id numeric) RETURNS integer
    LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM DV_HIRE WHERE USR_USERID = user_id
          AND TRUNC(get_utc_date()) BETWEEN TRUNC(HIR_FROM) AND TRUNC(HIR_TO))
    THEN 1 ELSE 0 END $$;

-- The next replication file for shore: the changes not yet sent, one per line in change order, which
-- are then marked sent; NULL when nothing waits.
CREATE FUNCTION get_syncfile() RETURNS text
    LANGUAGE plpgsql VOLATILE AS $$
DECLARE
    content text;
BEGIN
    SELECT string_agg(REO_CHANGESTRING, E'\n' ORDER BY REO_CHANGETIME, REO_REPLICATIONOUTID) INTO content
    FROM DV_REPLICATIONOUT WHERE COALESCE(REO_SENT, 0) = 0;
    UPDATE DV_REPLICATIONOUT SET REO_SENT = 1 WHERE COALESCE(REO_SENT, 0) = 0;
    RETURN content;
END $$;

-- Package QUOTA.
CREATE SCHEMA IF NOT EXISTS quota;

-- The price of a user's quota purchases not yet invoiced.
CREATE FUNCTION quota.ip_pending_trans(user_id numeric) RETURNS numeric
    LANGUAGE sql STABLE AS $$
    SELECT SUM(tad.TAD_PRICE)
    FROM g4vessel.DV_TRANSACTION tac
    JOIN g4vessel.DV_TRANSACTIONDETAIL tad ON tad.TAC_TRANSACTIONID = tac.TAC_TRANSACTIONID
    WHERE tac.USR_USERID = user_id AND tad.TAD_INVOICEPRICE IS NULL $$;

-- Oracle date minus date: the number of days between them (PostgreSQL gives an interval).
CREATE FUNCTION days_between(a timestamp, b timestamp) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS $$ SELECT EXTRACT(EPOCH FROM a OPERATOR(pg_catalog.-) b) / 86400 $$;
CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = timestamp, FUNCTION = days_between);

-- Hire: a pre-hire starts pending (PHI_APPROVESTATUS 0, what the pending lists read); an approved one
-- (status 1) becomes the user's sign-on period in DV_HIRE, with an id in the ship's scheme.
ALTER TABLE DV_PREHIRE ALTER COLUMN PHI_APPROVESTATUS SET DEFAULT 0;
CREATE FUNCTION prehire_approved() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO DV_HIRE (HIR_HIREID, USR_USERID, VES_VESSELID, HIR_VESSELNAME, HIR_FROM, HIR_TO)
  VALUES (NEW.VES_VESSELID * 1000000000 + nextval('dv_hire_seq'), NEW.USR_USERID, NEW.VES_VESSELID, NEW.PHI_VESSELNAME, NEW.PHI_FROM, NEW.PHI_TO);
  RETURN NEW;
END $$;
CREATE TRIGGER DV_PREHIRE_APPROVED AFTER UPDATE OF PHI_APPROVESTATUS ON DV_PREHIRE
  FOR EACH ROW WHEN (NEW.PHI_APPROVESTATUS = 1 AND OLD.PHI_APPROVESTATUS IS DISTINCT FROM 1) EXECUTE FUNCTION prehire_approved();
