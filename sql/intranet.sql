-- Esquema mínimo de la BD intranet que usa GarteTo (tablas de NewDodo que lee y escribe el robot).
-- Solo las tablas y columnas que nombra el SQL de src/. Idempotente.

CREATE TABLE IF NOT EXISTS DodoM_lornerel_cola_subida (
  id_cola          INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  id_asunto        INT NOT NULL,
  id_union         INT NOT NULL,
  id_informe       INT NOT NULL,
  cod_union        VARCHAR(50) NULL,
  cod_tramo        VARCHAR(50) NULL,
  cod_isometrico   VARCHAR(100) NULL,
  cod_end          VARCHAR(20) NULL,
  cod_batch        VARCHAR(50) NULL,
  cod_informe      VARCHAR(100) NULL,
  fecha_informe    DATE NULL,
  resultado        VARCHAR(50) NULL,
  intentos         INT NOT NULL DEFAULT 0,
  estado           VARCHAR(20) NOT NULL DEFAULT 'PENDIENTE',
  e_crear          INT NULL,
  e_autorizar      INT NULL,
  f_subida         DATETIME NULL,
  resultado_subida TEXT NULL,
  f_eliminar       DATETIME NULL
);

CREATE TABLE IF NOT EXISTS gstpr_wm_end_informes (
  id_end_informe  INT NOT NULL PRIMARY KEY,
  cod_end_informe VARCHAR(100) NULL,
  f_crear         DATETIME NULL,
  f_eliminar      DATETIME NULL
);

CREATE TABLE IF NOT EXISTS gstpr_wm_datos_caracteristicas_end_informe (
  id_datos_caracteristicas_end_informe INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  id_end_informe    INT NOT NULL,
  id_caracteristica INT NOT NULL,
  valor             VARCHAR(255) NULL,
  f_eliminar        DATETIME NULL
);

CREATE TABLE IF NOT EXISTS gstpr_wm_uniones (
  id_union   INT NOT NULL PRIMARY KEY,
  f_eliminar DATETIME NULL
);

CREATE TABLE IF NOT EXISTS gstpr_wm_datos_produccion_union (
  id_union        INT NOT NULL,
  fecha_soldado   DATE NULL,
  soldador1       INT NULL,
  fecha_embridado DATE NULL,
  fecha_apriete   DATE NULL,
  f_eliminar      DATETIME NULL
);

CREATE TABLE IF NOT EXISTS gstpr_wm_datos_caracteristicas_union_bridada_generales (
  id_union   INT NOT NULL,
  f_eliminar DATETIME NULL
);

CREATE TABLE IF NOT EXISTS CalveTix_lornerel_credenciales_usuario (
  cod_empleado         INT NOT NULL PRIMARY KEY,
  ep_username          VARCHAR(255) NULL,
  ep_password_enc      TEXT NULL,
  activo               TINYINT NULL DEFAULT 1,
  auto_autorizar_15min TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS CalveTix_lornerel_sobrescritura (
  id_sobre        INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  id_cola         INT NOT NULL,
  estado          VARCHAR(20) NOT NULL,
  rep_esperado    VARCHAR(100) NOT NULL,
  fecha_esperada  VARCHAR(20) NULL,
  rep_nuevo       VARCHAR(100) NULL,
  fecha_nueva     DATE NULL,
  motivo          VARCHAR(500) NOT NULL,
  origen_valor    VARCHAR(20) NOT NULL,
  f_valor         DATETIME NULL,
  f_caducidad     DATETIME NOT NULL,
  e_autorizar     INT NOT NULL,
  resultado       TEXT NULL,
  f_ejecucion     DATETIME NULL,
  captura_antes   VARCHAR(500) NULL,
  captura_despues VARCHAR(500) NULL
);
