-- Schema of CommonBLL: service tracking rows, performance metrics and the per-tenant switch.
CREATE TABLE IF NOT EXISTS service_tracking (
    id serial PRIMARY KEY,
    tenantcode text,
    servicename text,
    servicemethodname text,
    servicecontractname text,
    endpointclientipaddress text,
    state text,
    request text,
    response text,
    starttime text,
    endtime text,
    loggedat timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS performance_metrics (
    id serial PRIMARY KEY,
    module text NOT NULL,
    metrics xml NOT NULL,
    loggedat timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS performance_logging_settings (
    tenant_code text NOT NULL,
    module text NOT NULL,
    enabled boolean NOT NULL,
    PRIMARY KEY (tenant_code, module)
);
