-- The Download Center database's two tables that DownloadCenterUpgrade reads and writes, in their plainest form,
-- and their seed; stubs/hosts.sh loads it anew on every call. Stored service passwords are Base64.
DROP TABLE IF EXISTS package_visibility, directory_provider;
CREATE TABLE package_visibility (package_id int NOT NULL, directory_guid varchar(36) NOT NULL, login_name varchar(256) NOT NULL DEFAULT '');
CREATE TABLE directory_provider (domain_name varchar(256) NOT NULL, host_name varchar(256) NOT NULL, service_user_name varchar(256) NOT NULL,
  service_password varchar(256) NOT NULL, secure_ldap boolean NOT NULL, provider_type int NOT NULL);
INSERT INTO package_visibility VALUES
  (1, '8509fb76-7d4f-4ab7-830b-7be622007b26', ''),
  (2, '8509fb76-7d4f-4ab7-830b-7be622007b26', ''),
  (3, 'D64B124E-5BB3-4772-A0DE-1069D9D43D13', ''),
  (4, '6973eca9-c186-4aaf-bd6b-d1c2265b861e', ''),
  (5, '23d3d38c-a22e-40fe-9690-bf63cfc0382e', ''),
  (6, '7c8d0a05-a428-42ad-a43e-097013ec677e', ''),
  (7, '6d674b27-03fb-44f6-8527-a0bcd4aa8b7e', 'corp.test\david');
INSERT INTO directory_provider VALUES
  ('corp.test', '127.0.0.1:10389', 'cn=svc,dc=corp,dc=test', 'Y29ycC1zdmMtcHc=', false, 2),
  ('lab.test', '127.0.0.1:10389', 'cn=svc,dc=lab,dc=test', 'bGFiLXN2Yy1wdw==', false, 2),
  ('dead.test', '127.0.0.1:10390', 'cn=svc,dc=dead,dc=test', 'ZGVhZC1zdmMtcHc=', false, 2);
